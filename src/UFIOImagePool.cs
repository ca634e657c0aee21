/*
 * Keeps one process-wide cache of UFIOImageItem objects keyed by path string, and one
 * DelayedFileSystemWatcher per item path so that file changes reach the cache. QueryItem returns
 * the cached item or creates one, copies the pool-wide thumbnail size and load mode onto it, and
 * starts watching its file. Watcher events then clear a changed file's images, drop a deleted
 * file's item, or re-key a renamed one. GetInstance must run first, since it creates the singleton
 * and hooks application exit to ClearMemory.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Cyrofen.GoldenGate.UFIOImageWrapper
{
    /// <summary>
    /// To manage all of the UFIO images:
    /// 1. Management of images;
    /// 2. Management of ImageItems;
    /// 3. Management of file monitors;
    /// </summary>
    public class UFIOImagePool
    {
        /// <summary>
        /// Only an actual change is pushed to every cached item. Items created later pick up the
        /// value in InsertItem. The default is 128.
        /// </summary>
        public int ThumbnailDecodeSize
        {
            get
            {
                return _nThumbnailDecodeSize;
            }
            set
            {
                if (value != _nThumbnailDecodeSize)
                {
                    // Must change the current value of decode pixel width
                    _nThumbnailDecodeSize = value;
                    if (_imageItems.Count > 0)
                    {
                        foreach (UFIOImageItem item in _imageItems.Values)
                        {
                            item.ThumbnailDecodeSize = value;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Works like ThumbnailDecodeSize: a real change reaches every cached item, and new items
        /// copy the value. The default is false.
        /// </summary>
        public bool LoadByBitmapImage
        {
            get
            {
                return _bLoadByBitmapImage;
            }
            set
            {
                if (value != _bLoadByBitmapImage)
                {
                    _bLoadByBitmapImage = value;
                    if (_imageItems.Count > 0)
                    {
                        foreach (UFIOImageItem item in _imageItems.Values)
                        {
                            item.LoadByBitmapImage = value;
                        }
                    }
                }
            }
        }

        protected UFIOImagePool()
        {
        }
        
        /// <summary>
        /// Lazy creation with no locking. Init reads Application.Current, so the first call needs a
        /// running WPF Application, or a NullReferenceException is thrown.
        /// </summary>
        public static UFIOImagePool GetInstance()
        {
            if (_imagePool == null)
            {
                _imagePool = new UFIOImagePool();
                _imagePool.Init();
            }
            return _imagePool;
        }

        /// <summary>
        /// Works on the static singleton rather than on this instance. A null or empty path returns
        /// null. A known path returns the same cached object each time.
        /// </summary>
        public UFIOImageItem QueryItem(string strFullPath)
        {
            if (strFullPath == null || strFullPath.Length <= 0)
            {
                return null;
            }
            if (_imagePool.ContainsItem(strFullPath))
            {
                return _imagePool.GetItem(strFullPath);
            }
            else
            {
                return _imagePool.InsertItem(strFullPath);
            }
            
        }
        
        /// <summary>
        /// AddToWatchers runs on both branches, but it adds a watcher only when the item's FullPath
        /// has none yet, so repeated inserts never stack watchers.
        /// </summary>
        private UFIOImageItem InsertItem(string strFullPath)
        {
            if (strFullPath == null || strFullPath.Length <= 0)
            {
                return null;
            }
            UFIOImageItem item = null;
            if (!_imageItems.ContainsKey(strFullPath))
            {
                item = new UFIOImageItem(strFullPath);
                item.ThumbnailDecodeSize = _nThumbnailDecodeSize;
                item.LoadByBitmapImage = _bLoadByBitmapImage;
                item.LoadByQueue = true;
                _imageItems.Add(strFullPath, item);
            }
            else
            {
                item = _imageItems[strFullPath];
            }
            AddToWatchers(item);
            return item;
        }
        
        private bool ContainsItem(string strFullPath)
        {
            if (strFullPath == null || strFullPath.Length <= 0)
            {
                return false;
            }
            return _imageItems.ContainsKey(strFullPath);
        }
        
        private UFIOImageItem GetItem(string strFullPath)
        {
            if (strFullPath == null || strFullPath.Length <= 0)
            {
                return null;
            }
            if (_imageItems.ContainsKey(strFullPath))
            {
                return _imageItems[strFullPath];
            }
            return null;
        }
        
        /// <summary>
        /// Clears the images before dropping the items, so items still held by callers also lose
        /// them. The pool stays usable afterwards, and later queries rebuild items and watchers.
        /// </summary>
        public void ClearMemory()
        {
            if (_imageItems.Count > 0)
            {
                foreach (UFIOImageItem item in _imageItems.Values)
                {
                    item.FullSizeImage = null;
                    item.ThumbnailImage = null;
                }

                _imageItems.Clear();
            }

            foreach (KeyValuePair<string, DelayedFileSystemWatcher> pair in _watchers)
            {
                pair.Value.ClearMemory();
            }
            _watchers.Clear();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private void Init()
        {
            // Terminate runs ClearMemory when the WPF application exits.
            Application.Current.Exit += new ExitEventHandler(Terminate);
        }
        private void Terminate(object sender, ExitEventArgs e)
        {
            ClearMemory();
        }

        /// <summary>
        /// Keyed by the exact string given to QueryItem, with ordinal case-sensitive matching, so
        /// two spellings of one file become two items. Watcher events match only if their path has
        /// the same form.
        /// </summary>
        private Dictionary<string, UFIOImageItem> _imageItems = new Dictionary<string, UFIOImageItem>();
        /// <summary>
        /// Keyed by item.FullPath, which is not always the string used as the _imageItems key.
        /// </summary>
        private Dictionary<string, DelayedFileSystemWatcher> _watchers = new Dictionary<string, DelayedFileSystemWatcher>();
       
        /// <summary>
        /// Keeps one watcher per full path, for changes, deletes and renames. Any exception is
        /// swallowed, so the item stays cached but unwatched when the watcher cannot be created.
        /// </summary>
        private void AddToWatchers(UFIOImageItem item)
        {
            try
            {
                if (item != null)
                {
                    string strFullPath = item.FullPath;
                    if (!_watchers.ContainsKey(strFullPath))
                    {
                        DelayedFileSystemWatcher watcher = new DelayedFileSystemWatcher(item.FilePath, item.FileName);
                        // Last-write changes, renames and deletes are reported. Attribute
                        // changes are not.
                        watcher.NotifyFilter = System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.FileName;
                        watcher.Changed += new System.IO.FileSystemEventHandler(OnItemChanged);
                        watcher.Deleted += new System.IO.FileSystemEventHandler(OnItemDeleted);
                        watcher.Renamed += new System.IO.RenamedEventHandler(OnItemRenamed);
                        // Raising is switched on only after all three handlers are attached, so no
                        // event fires unhandled. The watcher is stored only if every step
                        // succeeds.
                        watcher.EnableRaisingEvents = true;
                        _watchers.Add(strFullPath, watcher);
                    }
                }
            }
            catch (System.Exception)
            {
               
            }
        }

        /// <summary>
        /// Only the dictionary entry is removed. No method is called on the watcher itself here.
        /// </summary>
        private void RemoveFromWatchers(UFIOImageItem item)
        {
            try
            {
                if (item != null)
                {
                    string strFullPath = item.FullPath;
                    if (_watchers.ContainsKey(strFullPath))
                    {
                        _watchers.Remove(strFullPath);
                    }
                }
            }
            catch (System.Exception)
            {
               
            }
        }

        /// <summary>
        /// The replacement item is built directly, not through InsertItem, so the pool's
        /// ThumbnailDecodeSize, LoadByBitmapImage and LoadByQueue are not set on it. If the new
        /// path is already a key, for example a.png renamed to a cached b.png, the old key is
        /// removed first. Add then throws, the catch swallows it, and b.png keeps its earlier item.
        /// </summary>
        private void OnItemRenamed(object sender, System.IO.RenamedEventArgs e)
        {
            string strOldFullPath = e.OldFullPath;
            try
            {
                if (_imageItems.ContainsKey(strOldFullPath))
                {
                    UFIOImageItem item = new UFIOImageItem(e.FullPath);
                    RemoveFromWatchers(_imageItems[strOldFullPath]);
                    AddToWatchers(item);

                    _imageItems.Remove(strOldFullPath);
                    _imageItems.Add(e.FullPath, item);
                }
            }
            catch (System.Exception)
            {
                
            }
        }
        
        /// <summary>
        /// The watcher for this path stays in _watchers. A later QueryItem for the same path
        /// creates a new item, and AddToWatchers then finds that path's key and reuses the existing
        /// watcher.
        /// </summary>
        private void OnItemDeleted(object sender, System.IO.FileSystemEventArgs e)
        {
            string strFullPath = e.FullPath;
            try
            {
                if (_imageItems.ContainsKey(strFullPath))
                {
                    _imageItems.Remove(strFullPath);
                }
            }
            catch (System.Exception)
            {
                
            }
        }

        /// <summary>
        /// The item and its key stay in place. Only its cached full-size and thumbnail images are
        /// cleared.
        /// </summary>
        private void OnItemChanged(object sender, System.IO.FileSystemEventArgs e)
        {
            string strFullPath = e.FullPath;
            try
            {
                if (_imageItems.ContainsKey(strFullPath))
                {
                    _imageItems[strFullPath].FullSizeImage = null;
                    _imageItems[strFullPath].ThumbnailImage = null;
                }
            }
            catch (System.Exception)
            {

            }
        }
        
        protected bool _bLoadByBitmapImage;
        /// <summary>
        /// Set once by GetInstance and never reset, not even by ClearMemory.
        /// </summary>
        private static UFIOImagePool _imagePool = null;
        protected int _nThumbnailDecodeSize = 128;
    }
}
