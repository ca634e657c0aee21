/*
 * Checks that the weak reference reads back a set target, directly and by implicit conversion, and
 * reports it gone once cleared.
 */
using Cyrofen.GoldenGate.Core;
using Xunit;

namespace MediaLibraryWrapper.Tests
{
    public class WeakReferenceTests
    {
        [Fact]
        public void CachedTargetReadsBackUntilDropped()
        {
            // The local keeps the string reachable, so IsAlive holds without any collection.
            string image = new string('x', 4);
            WeakReference<string> cache = new WeakReference<string>(null);
            Assert.False(cache.IsAlive);

            // As UFIOImageItem stores an image, reads it, passes it on and drops it.
            cache.Target = image;
            Assert.True(cache.IsAlive);
            string passed = cache;
            Assert.Same(image, passed);
            cache.Target = null;
            Assert.False(cache.IsAlive);
            Assert.Null((string)cache);
        }
    }
}
