using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Cyrofen.GoldenGate.UFIOImageWrapper
{
    /// <summary>
    /// Watches one file and raises each change, delete or rename once it has waited a whole timer
    /// interval, dropping duplicates, so that a burst of writes gives a single Changed.
    /// </summary>
    internal class DelayedFileSystemWatcher
    {
        // Events are checked every interval; one must be queued at one check to be raised at the
        // next.
        private const int TimerInterval = 500;

        private FileSystemWatcher _watcher;
        private Timer _timer;
        private readonly List<DelayedEvent> _events = new List<DelayedEvent>();
        private readonly object _lockEvents = new object();

        public event FileSystemEventHandler Changed;
        public event FileSystemEventHandler Deleted;
        public event RenamedEventHandler Renamed;

        public DelayedFileSystemWatcher(string path, string filter)
        {
            _watcher = new FileSystemWatcher(path, filter);
            _watcher.Changed += new FileSystemEventHandler(OnWatcherChanged);
            _watcher.Deleted += new FileSystemEventHandler(OnWatcherChanged);
            _watcher.Renamed += new RenamedEventHandler(OnWatcherChanged);
            _timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
        }

        public NotifyFilters NotifyFilter
        {
            get { return _watcher.NotifyFilter; }
            set { _watcher.NotifyFilter = value; }
        }

        public bool EnableRaisingEvents
        {
            get { return _watcher.EnableRaisingEvents; }
            set
            {
                _watcher.EnableRaisingEvents = value;
                if (value)
                {
                    _timer.Change(TimerInterval, TimerInterval);
                }
                else
                {
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Stops watching, drops the queued events and releases the inner watcher and the timer.
        /// </summary>
        public void ClearMemory()
        {
            EnableRaisingEvents = false;
            lock (_lockEvents)
            {
                _events.Clear();
            }
            _watcher.Dispose();
            _timer.Dispose();
        }

        private void OnWatcherChanged(object sender, FileSystemEventArgs e)
        {
            lock (_lockEvents)
            {
                _events.Add(new DelayedEvent(e));
            }
        }

        private void OnTimer(object state)
        {
            List<DelayedEvent> raised = new List<DelayedEvent>();
            lock (_lockEvents)
            {
                // Oldest first: an event that duplicates one raised or still queued before it is
                // dropped; one seen at the last check is raised; a new one waits for the next.
                List<DelayedEvent> queued = new List<DelayedEvent>();
                foreach (DelayedEvent delayedEvent in _events)
                {
                    Predicate<DelayedEvent> isDuplicated = earlier => earlier.IsDuplicate(delayedEvent);
                    if (raised.Exists(isDuplicated) || queued.Exists(isDuplicated))
                    {
                        continue;
                    }
                    if (delayedEvent.Delayed)
                    {
                        raised.Add(delayedEvent);
                    }
                    else
                    {
                        delayedEvent.Delayed = true;
                        queued.Add(delayedEvent);
                    }
                }
                _events.Clear();
                _events.AddRange(queued);
            }

            // Each event is raised on the event of its own change type, in the order they came.
            foreach (DelayedEvent delayedEvent in raised)
            {
                if (delayedEvent.Args.ChangeType == WatcherChangeTypes.Renamed)
                {
                    RenamedEventHandler renamedHandler = Renamed;
                    if (renamedHandler != null)
                    {
                        renamedHandler(this, (RenamedEventArgs)delayedEvent.Args);
                    }
                    continue;
                }
                FileSystemEventHandler handler = (delayedEvent.Args.ChangeType == WatcherChangeTypes.Deleted) ? Deleted : Changed;
                if (handler != null)
                {
                    handler(this, delayedEvent.Args);
                }
            }
        }
    }
}
