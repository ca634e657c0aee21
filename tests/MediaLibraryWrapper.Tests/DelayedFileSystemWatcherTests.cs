/*
 * Runs DelayedFileSystemWatcher against a real temporary folder and checks its timing rules: a
 * burst of writes gives one Changed, a delete gives one Deleted and no Changed, and nothing is
 * raised after ClearMemory. The second class checks DelayedEvent.IsDuplicate by itself on built
 * argument objects. Each watcher test waits through several 500 ms timer checks before reading the
 * lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Cyrofen.GoldenGate.UFIOImageWrapper;
using Xunit;

namespace MediaLibraryWrapper.Tests
{
    public class DelayedFileSystemWatcherTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own random folder, and Dispose
        /// deletes it.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _fullPath;
        private readonly List<FileSystemEventArgs> _changes = new List<FileSystemEventArgs>();
        private readonly List<FileSystemEventArgs> _deletes = new List<FileSystemEventArgs>();
        private readonly DelayedFileSystemWatcher _watcher;

        public DelayedFileSystemWatcherTests()
        {
            Directory.CreateDirectory(_directory);
            _fullPath = Path.Combine(_directory, "photo.png");
            // The file exists before the watcher starts, so only the test's own writes or delete
            // are reported.
            File.WriteAllText(_fullPath, "0");

            // Set up as UFIOImagePool.AddToWatchers does.
            _watcher = new DelayedFileSystemWatcher(_directory, "photo.png");
            // FileName is needed for the delete to be reported, and LastWrite gives the Changed
            // events for appends.
            _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
            _watcher.Changed += (sender, e) => { lock (_changes) { _changes.Add(e); } };
            // Both handlers lock _changes, so one lock guards both lists against the timer thread
            // that raises the events.
            _watcher.Deleted += (sender, e) => { lock (_changes) { _deletes.Add(e); } };
            _watcher.EnableRaisingEvents = true;
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void BurstOfWritesGivesOneChangedWithTheFullPath()
        {
            // Five appends 50 ms apart span about 250 ms, less than one interval. If a check falls
            // inside the burst, the earlier Changed is marked delayed there and raised at the next
            // check, and every later one, arriving before that check, is dropped as its duplicate.
            for (int i = 1; i <= 5; i++)
            {
                File.AppendAllText(_fullPath, i.ToString());
                Thread.Sleep(50);
            }
            // An event waits up to about one second between being queued and raised, so three
            // seconds leaves a wide margin.
            Thread.Sleep(3000);
            _watcher.ClearMemory();

            lock (_changes)
            {
                Assert.Single(_changes);
                Assert.Equal(_fullPath, _changes[0].FullPath);
            }
        }

        [Fact]
        public void DeletingTheFileGivesOneDeletedAndNoChanged()
        {
            File.Delete(_fullPath);
            // Two seconds covers the two checks a Deleted needs before it is raised.
            Thread.Sleep(2000);
            _watcher.ClearMemory();

            lock (_changes)
            {
                Assert.Single(_deletes);
                Assert.Equal(_fullPath, _deletes[0].FullPath);
                Assert.Empty(_changes);
            }
        }

        [Fact]
        public void NoChangedAfterClearMemory()
        {
            // ClearMemory disposes the inner watcher, so the following append is never queued.
            _watcher.ClearMemory();
            File.AppendAllText(_fullPath, "1");
            Thread.Sleep(2000);

            lock (_changes)
            {
                Assert.Empty(_changes);
            }
        }
    }

    // Apart from the watcher tests, so that these rules run without a watched folder.
    public class DelayedEventTests
    {
        /// <summary>
        /// Every helper uses the same directory, so only the change type and the names vary.
        /// </summary>
        private static DelayedEvent Event(WatcherChangeTypes type, string name)
        {
            return new DelayedEvent(new FileSystemEventArgs(type, "/pictures", name));
        }

        private static DelayedEvent Renamed(string name, string oldName)
        {
            return new DelayedEvent(new RenamedEventArgs(WatcherChangeTypes.Renamed, "/pictures", name, oldName));
        }

        [Fact]
        public void IsDuplicateRules()
        {
            // Same change type, path and name.
            Assert.True(Event(WatcherChangeTypes.Changed, "a.png").IsDuplicate(Event(WatcherChangeTypes.Changed, "a.png")));
            // A different name or change type is enough to make an event distinct.
            Assert.False(Event(WatcherChangeTypes.Changed, "a.png").IsDuplicate(Event(WatcherChangeTypes.Changed, "b.png")));
            Assert.False(Event(WatcherChangeTypes.Deleted, "a.png").IsDuplicate(Event(WatcherChangeTypes.Changed, "a.png")));

            // Created followed by Changed, but not the reverse.
            Assert.True(Event(WatcherChangeTypes.Created, "a.png").IsDuplicate(Event(WatcherChangeTypes.Changed, "a.png")));
            // The order matters: the receiver must be the Created event.
            Assert.False(Event(WatcherChangeTypes.Changed, "a.png").IsDuplicate(Event(WatcherChangeTypes.Created, "a.png")));

            // Renames only when the old path and name match too.
            Assert.True(Renamed("b.png", "a.png").IsDuplicate(Renamed("b.png", "a.png")));
            Assert.False(Renamed("b.png", "a.png").IsDuplicate(Renamed("b.png", "c.png")));
            // A rename compared with a plain event of the same type and name is not a duplicate.
            Assert.False(Renamed("b.png", "a.png").IsDuplicate(Event(WatcherChangeTypes.Renamed, "b.png")));

            // Null or another type never.
            Assert.False(Event(WatcherChangeTypes.Changed, "a.png").IsDuplicate(null));
            // Passing the args object itself never matches, even with equal type, path and name.
            Assert.False(Event(WatcherChangeTypes.Changed, "a.png").IsDuplicate(new FileSystemEventArgs(WatcherChangeTypes.Changed, "/pictures", "a.png")));
        }
    }
}
