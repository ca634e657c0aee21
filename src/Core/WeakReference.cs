namespace Cyrofen.GoldenGate.Core
{
    /// <summary>
    /// A typed weak reference over System.WeakReference: the target can be collected while only
    /// this reference holds it, and reads then give null.
    /// </summary>
    public class WeakReference<T> where T : class
    {
        private readonly System.WeakReference _reference;

        public WeakReference(T target)
        {
            _reference = new System.WeakReference(target);
        }

        public bool IsAlive
        {
            get { return _reference.IsAlive; }
        }

        public T Target
        {
            get { return _reference.Target as T; }
            set { _reference.Target = value; }
        }

        public static implicit operator T(WeakReference<T> reference)
        {
            return reference.Target;
        }
    }
}
