/*
 * Loads image items in the background on one low-priority worker thread fed by a locked first-in,
 * first-out queue. EnqueueLoadItem adds an item and signals an AutoResetEvent. The worker then
 * wakes, removes and loads items one at a time until the queue is empty, and waits again. The
 * static constructor starts the worker through Init, and SuspendLoader and ResumeLoader abort and
 * recreate it. WaitThumbnail is a shared frozen placeholder image.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Threading;
using GoldenGate = Cyrofen.GoldenGate;
using UFIOImageCOMLib;
using Cyrofen.GoldenGate;
using System.Windows.Media.Imaging;

using DrawingSize = System.Drawing.Size;

namespace Cyrofen.GoldenGate.UFIOImageWrapper
{
    public static class UFIOImageLoaderHelper
    {
        private static AutoResetEvent _loadImageEvent;
        /// <summary>
        /// Pairs each item with the kind of load requested. The same item may be queued more than
        /// once and is then loaded once per entry. Guarded by _lockListObj.
        /// </summary>
        private static readonly List<KeyValuePair<UFIOImageItem, LOAD_TYPE>> _loadItemQueue;
        private static Thread _loaderThread;
        private static readonly object _lockListObj;

        static UFIOImageLoaderHelper()
        {
            _loadItemQueue = new List<KeyValuePair<UFIOImageItem, LOAD_TYPE>>();
            _loadImageEvent = new AutoResetEvent(false);
            _loaderThread = null;
            _lockListObj = new object();

            // The pack URI names a resource in the MediaLibraryWrapper assembly. Freeze makes the
            // bitmap read-only so that any thread can use it.
            WaitThumbnail = new BitmapImage(new Uri("pack://application:,,,/MediaLibraryWrapper;component/Resources/Images/HourGlass.PNG"));
            WaitThumbnail.Freeze();

            Init();
        }
        
        public static void Init()
        {
            // While a worker exists, further calls do nothing, so the static constructor's call
            // and any later call start only one thread.
            if (_loaderThread != null)
                return;

            _loaderThread = new Thread(LoaderThreadLoop);
            // As a background thread it does not keep the process alive at exit.
            _loaderThread.IsBackground = true;
            _loaderThread.Priority = ThreadPriority.BelowNormal;
            _loaderThread.Start();
        }

        public static void ClearQueue()
        {
            // With no worker, as after SuspendLoader, the queue is left untouched, so its entries
            // are still loaded once a new worker drains it.
            if (_loaderThread == null) 
                return;

            lock (_lockListObj)
            {
                _loadItemQueue.Clear();
            }
        } 
       
        public static void SuspendLoader()
        {
            if (_loaderThread == null)
                return;

            // Abort raises ThreadAbortException in the worker, which LoaderThreadLoop catches to
            // end. Join waits for that before the field is cleared. Queued entries remain in the
            // list.
            _loaderThread.Abort();
            _loaderThread.Join();
            _loaderThread = null;
        }

        public static void ResumeLoader()
        {
            // Unlike Init, this creates a thread whatever _loaderThread holds. The new worker
            // blocks on the event, so items already queued wait until the event is next set,
            // unless a signal was left set earlier.
            _loaderThread = new Thread(LoaderThreadLoop);
            _loaderThread.IsBackground = true;
            _loaderThread.Priority = ThreadPriority.BelowNormal;
            _loaderThread.Start();
        }

        internal static void EnqueueLoadItem(UFIOImageItem UFIOImgItem, LOAD_TYPE nLoadType)   
        { 
            lock (_lockListObj)
            {
                _loadItemQueue.Add(new KeyValuePair<UFIOImageItem, LOAD_TYPE>(UFIOImgItem, nLoadType));   
            }

            // Signalled after the lock is released. Several calls before the worker wakes merge
            // into one signal, which is enough because one wake drains the whole queue.
            _loadImageEvent.Set();         
        }
 
        private static void LoaderThreadLoop()   
        {
            try
            {
                while (true)
                {
                    _loadImageEvent.WaitOne();
                    try
                    {
                        // Repeats until ProcessLoadImageQueue finds the queue empty. The 10 ms
                        // pause between items keeps the low-priority loader from running
                        // continuously.
                        while (ProcessLoadImageQueue(null))
                        {
                            Thread.Sleep(10);
                        }
                    }
                    catch(Exception ex)
                    {
                        // An item that throws ends this drain; the event is set again so the next
                        // drain loads the remaining items.
                        System.Diagnostics.Debug.WriteLine("Exception occured: " + ex);
                        _loadImageEvent.Set();
                    }
                }
            }
            //aborting loader thread, no need to process any further
            catch (ThreadAbortException)
            {
                //thread aborted...
            }
        }      
        
        /// <summary>
        /// Takes the oldest entry, at index 0, under the lock, then calls LoadImage outside the
        /// lock so EnqueueLoadItem is not blocked during a load. Returns true when an item was
        /// loaded and false when the queue was empty.
        /// </summary>
        private static bool ProcessLoadImageQueue (object o)   
        {
            UFIOImageItem imageItemToLoad = null;
            LOAD_TYPE nLoadType = LOAD_TYPE.Thumbnail;
            lock (_lockListObj)
            {
                int index = 0;
                if (_loadItemQueue.Count > 0)
                {
                    imageItemToLoad = _loadItemQueue[index].Key;
                    nLoadType = _loadItemQueue[index].Value;
                    _loadItemQueue.RemoveAt(index);
                }
            }

            if (imageItemToLoad != null)
            {
                imageItemToLoad.LoadImage(nLoadType);

                return true;
            }
            return false;
        }

        public static BitmapSource WaitThumbnail;
    }
}
