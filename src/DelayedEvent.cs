using System.IO;

namespace Cyrofen.GoldenGate.UFIOImageWrapper
{
    /// <summary>
    /// Summary of events being watched for.
    /// </summary>
    internal class DelayedEvent
    {
        private readonly FileSystemEventArgs _args;
        private bool _delayed;

        public DelayedEvent(FileSystemEventArgs args)
        {
            _args = args;
        }
        
        public FileSystemEventArgs Args
        {
            get { return _args; }
        }
        
        public bool Delayed
        {
            get { return _delayed; }
            set { _delayed = value; }
        }
        
        /// <summary>
        /// Verification of duplication of events
        /// </summary>
        /// <param name="obj">The event which will be verified for duplication.</param>
        /// <returns>
        /// type:bool 
        /// true, if the event is a duplicated;
        /// false, if it's not a duplicated;
        /// </returns>
        public virtual bool IsDuplicate(object obj)
        {
            DelayedEvent res = obj as DelayedEvent;

            // Anything that is not a DelayedEvent, including null, is never a duplicate.
            if (res == null)
            {
                return false;
            }

            FileSystemEventArgs left = _args;
            RenamedEventArgs renamedLeft = (_args as RenamedEventArgs);
            FileSystemEventArgs right = res._args;
            RenamedEventArgs renamedRight = (res._args as RenamedEventArgs);

            // A match on change type, full path and name, plus old path and name when both are
            // renames, counts as a duplicate. A Created event followed by a Changed event for the
            // same path also counts, but not the other way round, so the order of the two events
            // matters.
            return ((left != null) && (right != null) && (left.ChangeType == right.ChangeType) && (left.FullPath == right.FullPath) && (left.Name == right.Name)) && (((renamedLeft == null) && (renamedRight == null)) || ((renamedLeft != null) && (renamedRight != null) && (renamedLeft.OldFullPath == renamedRight.OldFullPath) && (renamedLeft.OldName == renamedRight.OldName)))
                 || ((left != null) && (right != null) && (left.ChangeType == WatcherChangeTypes.Created) && (right.ChangeType == WatcherChangeTypes.Changed) && (left.FullPath == right.FullPath) && (left.Name == right.Name));
        }
    }
}
