/*
 * Wraps one image file and a native UFIO COM image object so the file can be shown as WPF
 * `BitmapSource` thumbnails and full-size images, resized, and written back to disk. Reading
 * `ThumbnailImage` or `FullSizeImage` returns the weakly cached bitmap if it is still alive.
 * Otherwise it either queues the item with `UFIOImageLoaderHelper` and returns a placeholder, or
 * calls `LoadImage` straight away. `LoadImage` and the sizing methods can first try a WPF
 * `BitmapImage` decode with EXIF orientation applied. If that path is off, fails or throws, they
 * open the COM object, take an HBITMAP from it and copy it through GDI+ into a frozen WPF bitmap.
 * The save methods run the other way: the cached full-size image is turned into a GDI+ bitmap and
 * an HBITMAP handed to the COM object. The public operations lock on the item, and each `OpenFile`
 * they make is followed by `CloseFile` in a `finally` block.
 */
namespace Cyrofen.GoldenGate.UFIOImageWrapper
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using UFIOImageCOMLib;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Interop;
    using System.Drawing;

    using Cyrofen.GoldenGate.Core;

    /// <summary>
    /// Raises `PropertyChanged` for the cached images and the load settings. `IDisposable` here
    /// only closes the COM object; the cached bitmaps are left to their weak references.
    /// </summary>
    public class UFIOImageItem : INotifyPropertyChanged, IDisposable
    {
        #region PInvoke

        /// <summary>
        /// Frees a GDI bitmap handle. The handles freed with it are the ones made by
        /// `Bitmap.GetHbitmap` in `Save`, `SaveImageToFile` and `GetUFIOImgToImageSource`, each
        /// deleted in a `finally` block once the native or WPF side has been handed it.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
        #endregion

        #region Property
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Runs on whichever thread calls it, including inside the synchronized load methods. With
        /// no subscriber it does nothing.
        /// </summary>
        public void OnPropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        /// <summary>
        /// The native image object. It is normally non-null only between an `OpenFile` and the
        /// matching `CloseFile`. `SaveImageToFile` may also create one when none exists.
        /// </summary>
        protected IUFIOImage _ufioimg;
        /// <summary>
        /// Holds the last native error code. Each public operation resets it first, so reading
        /// `ErrInfo` after a call shows only that call's failure, if any.
        /// </summary>
        protected UFIOImageErrorUtil _ErrUtil = new UFIOImageErrorUtil();

        //File base name
        protected string _strFileName = null;
        //File directory
        protected string _strFilePath = null;
        //File absolute path
        protected string _strFileFullPath = null;
        //Thumbnail image decode pixel
        protected int _nThumbnailDecodeSize = 128;
        //If true, use BitmapImage mode to load the image
        protected bool _bLoadByBitmapImage = false;
        //if true, the item will be loaded by queue
        protected bool _bLoadByQueue = false;

        #region interval thread
        #region WeakReference
        /// <summary>
        /// Weak references let the garbage collector reclaim decoded bitmaps. Once a target is
        /// collected, `IsAlive` turns false and the next property read decodes the file again.
        /// </summary>
        protected Cyrofen.GoldenGate.Core.WeakReference<BitmapSource> _cacheThumbnailImage = new Cyrofen.GoldenGate.Core.WeakReference<BitmapSource>(null);
        protected Cyrofen.GoldenGate.Core.WeakReference<BitmapSource> _cacheFullSizeImage = new Cyrofen.GoldenGate.Core.WeakReference<BitmapSource>(null);
        #endregion

        #region for multithreading
        private object lockObj = new object();
        #endregion

        #endregion

        private object lockGetImage = new object();
        private object lockGetThumbnailImage = new object();
        private object lockCloseFile = new object();
        #endregion

        #region Constructor & Destructor
        /// <summary>
        /// Leaves every path null. With no path, `LoadImage` returns true without loading anything,
        /// so both image properties give null when not queued, the sizing methods give null and
        /// `Save` returns false.
        /// </summary>
        public UFIOImageItem()
        {

        }
        /// <summary>
        /// Paths are set only when the file exists at construction. Any failure is swallowed, and
        /// the item keeps null paths. `FullPath` keeps the string as passed. For example, for
        /// "C:\pics\a.jpg", `FileName` is "a.jpg" and `FilePath` is "C:\pics".
        /// </summary>
        public UFIOImageItem(string filename)
        {
            if (filename != null)
            {
                if (filename.Length > 0)
                {
                    try
                    {

                        bool fileExists = System.IO.File.Exists(filename);
                        if (!fileExists)
                        {
                            throw new System.IO.FileNotFoundException();
                        }

                        System.IO.FileInfo fInfo = new System.IO.FileInfo(filename);
                        this._strFileName = fInfo.Name;
                        this._strFilePath = fInfo.DirectoryName;
                        this._strFileFullPath = filename;

                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Gives null for an item whose file was not found when it was built.
        /// </summary>
        public override string ToString()
        {
            return this.FullPath;
        }

        #region Member properties
        /// <summary>
        /// Returns the same error object every time, so a caller can keep it and read it after each
        /// operation.
        /// </summary>
        public UFIOImageErrorUtil ErrInfo
        {
            get { return _ErrUtil; }
        }
        /// <summary>
        /// file base name without path
        /// </summary>
        public string FileName
        {
            get { return _strFileName; }
        }
        /// <summary>
        ///  file directory
        /// </summary>
        public string FilePath
        {
            get { return _strFilePath; }
        }

        /// <summary>
        ///  absolute path
        /// </summary>
        public string FullPath
        {
            get { return _strFileFullPath; }
        }

        /// <summary>
        ///  thumbnail max pixel
        /// </summary>
        public int ThumbnailDecodeSize
        {
            get { return _nThumbnailDecodeSize; }
            // A new size drops the cached thumbnail so the next read decodes at that size. Setting
            // the current value does nothing. A size of 0 makes `GetThumbnailImage` fetch the full
            // image and makes the `BitmapImage` path decode at natural width.
            set { if (value != _nThumbnailDecodeSize) { _nThumbnailDecodeSize = value; ThumbnailImage = null; OnPropertyChanged("ThumbnailDecodeSize"); } }
        }

        /// <summary>
        /// If true, use BitmapImage mode to load the image
        /// </summary>
        public bool LoadByBitmapImage
        {
            get { return _bLoadByBitmapImage; }
            // Raises the notification even when the value is unchanged. Only later loads are
            // affected; images already cached are kept.
            set { _bLoadByBitmapImage = value; OnPropertyChanged("LoadByBitmapImage"); }
        }

        /// <summary>
        /// if true, the item will be loaded by queue.
        /// </summary>
        public bool LoadByQueue
        {
            get { return _bLoadByQueue; }
            // Like `LoadByBitmapImage`, this changes only how later reads of the image properties
            // behave, not images already cached.
            set { _bLoadByQueue = value; OnPropertyChanged("LoadByQueue"); }
        }

        /// <summary>
        ///  thumbnail 
        /// </summary> 
        public BitmapSource ThumbnailImage
        {
            // Has three outcomes: the live cached thumbnail; in queue mode, the helper's
            // `WaitThumbnail` placeholder while the cache stays empty; or a synchronous
            // `LoadImage` followed by a fresh read of the cache, which is null when loading
            // produced nothing.
            get
            {
                if (_cacheThumbnailImage.IsAlive == true)
                {
                    return _cacheThumbnailImage.Target;
                }
                else
                {
                    if (this._bLoadByQueue == true)
                    {
                        UFIOImageLoaderHelper.EnqueueLoadItem(this, LOAD_TYPE.Thumbnail);
                        return UFIOImageLoaderHelper.WaitThumbnail;
                    }
                    else
                    {
                        LoadImage(LOAD_TYPE.Thumbnail);
                        return this._cacheThumbnailImage.Target;
                    }
                }
            }
            set
            {
                // Setting null over an already empty cache returns early without a notification.
                // For example, changing `ThumbnailDecodeSize` with no thumbnail cached raises only
                // the `ThumbnailDecodeSize` change.
                if (_cacheThumbnailImage != null && _cacheThumbnailImage.Target == null && value == null)
                {
                    return;
                }
                this._cacheThumbnailImage.Target = value;
                OnPropertyChanged("ThumbnailImage");

            }
        }

        /// <summary>
        ///  orignal image 
        /// </summary>
        public BitmapSource FullSizeImage
        {
            get
            {
                // Same logic as `ThumbnailImage`. In queue mode it also returns the helper's
                // `WaitThumbnail` placeholder, not a separate full-size placeholder.
                if (_cacheFullSizeImage.IsAlive == true)
                {
                    return _cacheFullSizeImage.Target;
                }
                else
                {
                    if (this._bLoadByQueue == true)
                    {
                        UFIOImageLoaderHelper.EnqueueLoadItem(this, LOAD_TYPE.FullSize);
                        return UFIOImageLoaderHelper.WaitThumbnail;
                    }
                    else
                    {
                        LoadImage(LOAD_TYPE.FullSize);
                        return this._cacheFullSizeImage.Target;
                    }
                }
            }
            set
            {
                // Unlike the thumbnail setter, this always raises the change, even when null
                // replaces an empty cache.
                this._cacheFullSizeImage.Target = value;
                OnPropertyChanged("FullSizeImage");
            }
        }
        #endregion

        /// <summary>
        /// Resize image (set pixel) and save as 
        /// </summary>	
        /// <param name="strSaveAsFileName">save as file name (full path)</param>
        /// <param name="nSize">image new size (unit:pixel)</param>        
        /// <param name="nFileType">File Format</param>
        /// <returns> false: fail true:successed.</returns>	
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool ResizeImageAndSaveAs(string strSaveAsFileName, int nSize, UFIOIMG_FILE_FORMAT nFileType)
        {
            // Refreshes the name and directory from `FullPath`, opens the file, resizes it
            // natively and saves it under the new name. A missing file returns false with no error
            // code. A null or empty `FullPath` skips everything and returns true. `nSize` is cast
            // to `short`, so 40000 becomes -25536.
            bool bResult = true;
            int ret = 0;

            this._ErrUtil.ResetLastErrCode();

            if (FullPath != null)
            {
                if (FullPath.Length > 0)
                {
                    {
                        bool fileExists = false;
                        FileInfo fInfo = null;
                        try
                        {
                            fileExists = System.IO.File.Exists(FullPath);
                            if (!fileExists)
                            {
                                throw new System.IO.FileNotFoundException();
                            }

                            fInfo = new FileInfo(FullPath);
                            this._strFileName = fInfo.Name;
                            this._strFilePath = fInfo.DirectoryName;
                        }
                        catch (System.Exception)
                        {
                            return false;
                        }
                    }
                    try
                    {
                        bResult = OpenFile();
                       
                        if (bResult == true)
                        {
                            ret = this._ufioimg.ResizeImage((short)nSize);
                            // Native calls count as successful only for results 1 through 1000.
                            // For example, 1 and 1000 pass, while 0, -5 and 1001 fail and become
                            // the recorded error code.
                            if (ret <= 0 || ret > 1000)
                            {
                                bResult = false;
                            }
                            else
                            {
                                // An unknown format returns false with no error code set; the
                                // `finally` block still closes the native object.
                                UFIO_FILE_FORMAT destFmt = ConvertImageFileType(strSaveAsFileName, nFileType);
                                if (destFmt == UFIO_FILE_FORMAT.IMGFMT_NONE)
                                    return false;

                                ret = this._ufioimg.SaveToFile(strSaveAsFileName, destFmt);
                                if (ret<= 0 || ret > 1000)
                                {
                                    bResult = false;
                                }
                            }
                            // ret holds the code of whichever step failed: resize or save.
                            // OpenFile has already kept its own.
                            if (!bResult)
                            {
                                this._ErrUtil.SetLastErrCode(ret);
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                        bResult = false;
                    }
                    finally
                    {
                        // Runs on every path after the file was opened, including the early
                        // returns inside the `try` block, so no native image stays open after the
                        // call.
                        CloseFile();
                    }
                }
            }

            return bResult;
        }

        /// <summary>
        /// Decodes the file so that its size is tied to `nSize`. When `LoadByBitmapImage` is set,
        /// it tries WPF decoding first, which fixes only the width at `nSize` before orientation is
        /// applied. Otherwise, or as a fallback, it asks the COM object for a suitable bitmap and
        /// then redraws it so that the longer side is `nSize`. An `nSize` of 0 or a missing file
        /// returns null.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public BitmapSource GetFixedSizeImage(int nSize)
        {
            BitmapSource wpfbitmapSource = null;
            bool bOpen = true;
            bool bLoadByUFIO = true;

            this._ErrUtil.ResetLastErrCode();

            if (nSize == 0)
            {
                return null;
            }
            // Set Path
            if (FullPath != null)
            {
                if (FullPath.Length > 0)
                {
                    {
                        bool fileExists = false;
                        FileInfo fInfo = null;
                        try
                        {
                            fileExists = System.IO.File.Exists(FullPath);
                            if (!fileExists)
                            {
                                throw new System.IO.FileNotFoundException();
                            }

                            fInfo = new FileInfo(FullPath);
                            this._strFileName = fInfo.Name;
                            this._strFilePath = fInfo.DirectoryName;
                        }
                        catch (System.Exception)
                        {
                            return null;
                        }
                    }
                    if (this._bLoadByBitmapImage == true)
                    {
                        try
                        {
                            wpfbitmapSource = GetRotatedBitmapSource(FullPath, nSize);
                            if (wpfbitmapSource != null)
                            {
                                bLoadByUFIO = false;
                            }
                            else
                            {
                                bLoadByUFIO = true;
                            }
                        }
                        catch (System.Exception)
                        {
                            bLoadByUFIO = true;
                        }
                    }

                    // Reached when `BitmapImage` decoding is off, returned null or threw. The COM
                    // path opens, converts and always closes the native object.
                    if (bLoadByUFIO == true)
                    {
                        try
                        {
                            bOpen = OpenFile();

                            if (bOpen == false)
                                return null;

                            wpfbitmapSource = GetResizedImage(nSize);
                            // Rescales the COM result in WPF. For example, 800x600 with `nSize`
                            // 200 gives 200x150. A null result from `GetResizedImage` makes
                            // `CreateResizedImage` throw, the `catch` block logs it, and the
                            // method returns null. A negative `nSize` makes `CreateResizedImage`
                            // return null.
                            wpfbitmapSource = CreateResizedImage(wpfbitmapSource, nSize) as BitmapSource;
                        }
                        catch (System.Exception ex)
                        {
                            bOpen = false;
                            Trace.WriteLine(this, ex.Message);

                        }
                        finally
                        {
                            CloseFile();
                        }
                    }
                }
            }
            return wpfbitmapSource;
        }

        /// <summary>
        /// get FixedSizeImage(wpfbitmapSource)
        /// </summary>
        /// <param name="nSize">pixel </param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public BitmapSource GetSuitableImage(int nSize)
        {
            // Like `GetFixedSizeImage`, but the COM result is returned as `GetSuitableHBitmap`
            // sized it, with no further WPF rescale. So, on the COM path, the output size follows
            // the native object's rule for `nSize`, not an exact longest side. The `BitmapImage`
            // path, used when `LoadByBitmapImage` is set, still decodes at width `nSize`.
            BitmapSource wpfbitmapSource = null;
            bool bOpen = true;
            bool bLoadByUFIO = true;

            this._ErrUtil.ResetLastErrCode();

            if (nSize == 0)
            {
                return null;
            }
            if (FullPath != null)
            {
                if (FullPath.Length > 0)
                {
                    try
                    {
                        bool fileExists = System.IO.File.Exists(FullPath);
                        if (!fileExists)
                        {
                            throw new System.IO.FileNotFoundException();
                        }

                        System.IO.FileInfo fInfo = new System.IO.FileInfo(FullPath);
                        this._strFileName = fInfo.Name;
                        this._strFilePath = fInfo.DirectoryName;
                    }
                    catch (System.Exception ex)
                    {
                        // Unlike `GetFixedSizeImage`, failures here are written to the trace
                        // before null is returned.
                        Trace.WriteLine(this, ex.Message);

                        return null;
                    }

                    if (this._bLoadByBitmapImage == true)
                    {
                        try
                        {
                            wpfbitmapSource = GetRotatedBitmapSource(FullPath, nSize);
                            if (wpfbitmapSource != null)
                            {
                                bLoadByUFIO = false;
                            }
                            else
                            {
                                bLoadByUFIO = true;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            Trace.WriteLine(this, ex.Message);
                            bLoadByUFIO = true;
                        }
                    }

                    if (bLoadByUFIO == true)
                    {
                        try
                        {
                            bOpen = OpenFile();
                            if (bOpen == false)
                                return null;

                            wpfbitmapSource = GetResizedImage(nSize);
                        }
                        catch (System.Exception ex)
                        {
                            bOpen = false;
                            Trace.WriteLine(this, ex.Message);

                        }
                        finally
                        {
                            CloseFile();
                        }
                    }
                }
            }
            return wpfbitmapSource;
        }



        /// <summary>
        /// Fills one cache, thumbnail or full size. It returns true when that image is already
        /// cached, when `BitmapImage` decoding succeeds or when the COM file opens. So true from
        /// the COM path does not guarantee a cached image if conversion produced null. It returns
        /// false when the file is missing or cannot be opened. A null or empty `FullPath` returns
        /// true without loading.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal bool LoadImage(LOAD_TYPE nLoadType)
        {
            bool bOpen = true;
            bool bLoadByUFIO = true;
            BitmapSource wpfbitmapSource = null;

            // A queued kind that is already loaded returns true without touching the file.
            if ((nLoadType == LOAD_TYPE.FullSize ? _cacheFullSizeImage : _cacheThumbnailImage).IsAlive)
                return true;

            _ErrUtil.ResetLastErrCode();

            if (FullPath != null && FullPath.Length > 0)
            {
                Trace.WriteLine("BEGIN_UFIOImgItem.LoadImage()" + FullPath, "UFIOImageItem");

                // Check Existence
                {
                    bool fileExists = false;
                    FileInfo fInfo = null;
                    try
                    {
                        fileExists = System.IO.File.Exists(FullPath);
                        if (!fileExists)
                        {
                            throw new System.IO.FileNotFoundException();
                        }

                        fInfo = new FileInfo(FullPath);
                        this._strFileName = fInfo.Name;
                        this._strFilePath = fInfo.DirectoryName;
                    }
                    catch (System.Exception ex)
                    {
                        Trace.WriteLine(this, ex.Message);

                        // Clears the requested cache through its setter. The full-size setter
                        // raises a change here, while the thumbnail setter stays silent because
                        // its cache is already empty at this point.
                        if (nLoadType == LOAD_TYPE.FullSize)
                        {
                            FullSizeImage = null;
                        }
                        else
                        {
                            ThumbnailImage = null;
                        }
                        return false;
                    }
                }
                if (this._bLoadByBitmapImage)
                {
                    try
                    {
                        // Full size passes 0, so the image decodes at its natural width. A
                        // thumbnail decodes only its width at `ThumbnailDecodeSize`. For example,
                        // a 4000x3000 photo decodes to 128x96, and with orientation 6 it is then
                        // rotated to 96x128.
                        int nPixel = 0;
                        if (nLoadType == LOAD_TYPE.Thumbnail)
                        {
                            nPixel = this._nThumbnailDecodeSize;
                        }
                        wpfbitmapSource = GetRotatedBitmapSource(FullPath, nPixel);
                        if (wpfbitmapSource != null)
                        {
                            if (nLoadType == LOAD_TYPE.FullSize)
                            {
                                FullSizeImage = wpfbitmapSource;
                            }
                            else
                            {
                                ThumbnailImage = wpfbitmapSource;
                            }
                            bLoadByUFIO = false;
                        }
                        else
                        {
                            bLoadByUFIO = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(this, ex.Message);
                        bLoadByUFIO = true;
                    }
                }

                if (bLoadByUFIO)
                {
                    try
                    {
                        bOpen = OpenFile();
                        if (bOpen == false)
                            return false;

                        if (nLoadType == LOAD_TYPE.FullSize)
                        {
                            // Size 0 means `GetImage` applies no GDI+ rescaling, so the full-size
                            // cache holds the native image at its own size.
                            FullSizeImage = GetImage(0);
                        }
                        else
                        {
                            ThumbnailImage = GetThumbnailImage();
                        }
                        // A failed load leaves the cache empty, so the next read requests it again.
                    }
                    catch (System.Exception ex)
                    {
                        // Any exception empties the requested cache and makes the method return
                        // false. The `finally` block then still closes the native object.
                        if (nLoadType == LOAD_TYPE.FullSize)
                        {
                            FullSizeImage = null;
                        }
                        else
                        {
                            ThumbnailImage = null;
                        }
                        bOpen = false;

                        Trace.WriteLine(ex.Message, "UFIOImageItem");
                        Trace.WriteLine(ex.StackTrace, "UFIOImageItem");
                    }
                    finally
                    {
                        CloseFile();
                    }
                }
                Trace.WriteLine("END_UFIOImgItem.LoadImage()" + FullPath, "UFIOImageItem");
            }
            return bOpen;

        }
        /// <summary>
        /// Open File
        /// </summary>
        private bool OpenFile()
        {

            // Returns false either when the native load code is outside 1 through 1000, which is
            // recorded in `ErrInfo`, or when an exception is thrown. In the exception case no code
            // is recorded and `_ufioimg` is set to null.
            bool bResult = true;
            int ret = 0;
            try
            {
                // The instance created here is closed and replaced straight away by the one
                // created below whenever FullPath is set. With no path set, the fresh instance
                // stays with nothing loaded, and the method still returns true.
                if (this._ufioimg == null)
                {
                    this._ufioimg = new UFIOImageClass();
                }
                if (FullPath != null)
                {
                    if (FullPath.Length > 0)
                    {
                        // Each open closes and releases the previous native image object and
                        // creates a new one. Callers pair every OpenFile with CloseFile in a
                        // finally block.
                        CloseFile();
                        this._ufioimg = new UFIOImageClass();
                        ret = this._ufioimg.LoadImageFile(FullPath);
                        if (ret <= 0 || ret > 1000)
                        {
                            bResult = false;
                        }
                    }
                }

                if (!bResult)
                {
                    // `ret` stays 0 only when no path was set, but then `bResult` is still true,
                    // so this records only a real load failure.
                    this._ErrUtil.SetLastErrCode(ret);
                }

            }
            catch (COMException)
            {
                bResult = false;
                this._ufioimg = null;
            }
            catch (System.Exception)
            {
                bResult = false;
                this._ufioimg = null;
            }
            return bResult;

        }

        /// <summary>
        /// Get UFIO image and convert the UFIO image to WPF image.
        /// </summary>			
        /// <param name="nSize">Resize the image if this value > 0.</param>	
        /// <returns>ImageSource</returns>	
        private BitmapSource GetImage(int nSize)
        {
            // Takes the HBITMAP and releases the native image while holding the lock. Outside the
            // lock, it copies the bitmap through GDI+, optionally scaled to `nSize`, into a WPF
            // bitmap. A native code outside 1 through 1000 is recorded even when a bitmap was
            // still produced, and any exception yields null.
            BitmapSource wpfbitmapSource = null;

            short errorCode = 0;
            uint hBitmap;
            try
            {
                hBitmap = 0;
                // lockGetImage, lockGetThumbnailImage and lockCloseFile are separate objects, so
                // they do not exclude one another. GetImage, GetThumbnailImage and CloseFile are
                // kept apart because every method that opens the native object is synchronized on
                // the item.
                lock (this.lockGetImage)
                {
                    if (this._ufioimg == null)
                    {
                        return null;
                    }
                    hBitmap = this._ufioimg.GetImageHBitmap(ref errorCode);

                    this._ufioimg.ReleaseImage();
                }
                wpfbitmapSource = GetUFIOImgToImageSource(hBitmap, nSize);

                if (wpfbitmapSource == null)
                {
                    Trace.WriteLine("fail to GetUFIOImgToImageSource " + this._strFileFullPath);
                }
                if (wpfbitmapSource != null)
                {
                    // A frozen `BitmapSource` cannot be changed and can be read from threads other
                    // than the one that created it, so the cached image can be used wherever the
                    // property is read.
                    wpfbitmapSource.Freeze();
                }

                hBitmap = 0;

                if (errorCode <= 0 || errorCode > 1000)
                {
                    this._ErrUtil.SetLastErrCode(errorCode);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message, "UFIOImageItem");
                Trace.WriteLine(this, ex.StackTrace);
            }
            return wpfbitmapSource;
        }

        /// <summary>
        /// Get UFIO image thumbnail and convert the UFIO image to WPF image.
        /// </summary>			
        /// <returns>ImageSource</returns>	
        private BitmapSource GetThumbnailImage()
        {
            BitmapSource wpfbitmapSource = null;
            short errorCode = 0;

            try
            {
                uint hBitmap = 0;
                lock (this.lockGetThumbnailImage)
                {
                    if (this._ufioimg == null)
                    {
                        return null;
                    }
                    // A decode size of 0 fetches the full native image. Any other size requests a
                    // native preview at that size, cast to `short`. Each fetch is followed by its
                    // matching release call on the native object.
                    if (this._nThumbnailDecodeSize == 0)
                    {
                        hBitmap = this._ufioimg.GetImageHBitmap(ref errorCode);

                        this._ufioimg.ReleaseImage();
                    }
                    else
                    {
                        hBitmap = this._ufioimg.GetImagePreviewHBitmap((short)_nThumbnailDecodeSize, ref errorCode);

                        this._ufioimg.ReleasePreviewImage();
                    }
                }
                // No GDI+ rescale is passed here, because the preview request already carried the
                // size.
                wpfbitmapSource = GetUFIOImgToImageSource(hBitmap, 0);

                if (wpfbitmapSource != null)
                {
                    wpfbitmapSource.Freeze();
                }

                if (wpfbitmapSource == null)
                {
                    Trace.WriteLine("fail to GetThumbnailImage " + this._strFileFullPath);
                }
                hBitmap = 0;

                if (errorCode <= 0 || errorCode > 1000)
                {
                    this._ErrUtil.SetLastErrCode(errorCode);
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine(this, ex.Message);
                Trace.WriteLine(this, ex.StackTrace);
            }
            return wpfbitmapSource;
        }

        /// <summary>
        /// Resize image and convert it to WPF image
        /// </summary>
        /// <param name="nSize"> value</param>
        /// <returns>BitmapSource</returns>
        private BitmapSource GetResizedImage(int nSize)
        {
            BitmapSource wpfbitmapSource = null;
            short errorCode = 0;

            try
            {
                uint hBitmap = 0;
                {
                    // Unlike `GetImage` and `GetThumbnailImage`, this takes no lock of its own.
                    // Its callers, `GetFixedSizeImage` and `GetSuitableImage`, are synchronized on
                    // the item.
                    if (this._ufioimg == null)
                    {
                        return null;
                    }

                    // The native `GetSuitableHBitmap` decides the resulting size from `nSize`,
                    // cast to `short`. The image is released before conversion, and the HBITMAP is
                    // what is converted.
                    hBitmap = this._ufioimg.GetSuitableHBitmap((short)nSize, ref errorCode);
                    this._ufioimg.ReleaseImage();

                    wpfbitmapSource = GetUFIOImgToImageSource(hBitmap, 0);
                    if (wpfbitmapSource != null)
                    {
                        wpfbitmapSource.Freeze();
                    }
                }
                if (wpfbitmapSource == null)
                {
                    Trace.WriteLine("fail to GetResizedImage " + this._strFileFullPath);
                }

                hBitmap = 0;

                if (errorCode <= 0 || errorCode > 1000)
                {
                    this._ErrUtil.SetLastErrCode(errorCode);
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine(this, ex.Message);
                Trace.WriteLine(this, ex.StackTrace);
            }

            return wpfbitmapSource;
        }


        /// <summary>
        ///  Save the full size image back to its file
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool Save()
        {
            // Writes the cached full-size image back into the item's own file. When no native
            // object is open, it first opens the source file so there is a native image to
            // replace. If the weak cache has been collected, `BitmapSourceToBitmap` returns null,
            // `GetHbitmap` then throws, and `Save` returns false with no error code.
            this._ErrUtil.ResetLastErrCode();

            if (FullPath == null)
            {
                return false;
            }
            if (FullPath.Length <= 0)
            {
                return false;
            }

            if (this._cacheFullSizeImage == null)
            {
                return false;
            }

            bool bResult = true;
            int ret = 0;
            Bitmap bmp = null;
            IntPtr hBitmap = IntPtr.Zero;
            try
            {
                if (this._ufioimg == null)
                {
                    bResult = OpenFile();
                    if (bResult == false)
                        return false;
                    if (this._ufioimg == null)
                    {
                        return false;
                    }
                }
                // The WeakReference is passed where a BitmapSource is expected, through its
                // implicit conversion to the target.
                bmp = BitmapSourceToBitmap(this._cacheFullSizeImage);

                using (bmp)
                {
                    // `GetHbitmap` creates a new GDI handle owned by this method. It is deleted in
                    // the `finally` block, only after the native `SetImageHBitmap` and `Save`
                    // calls have run.
                    hBitmap = bmp.GetHbitmap();

                    ret = this._ufioimg.SetImageHBitmap((uint)hBitmap);

                    // A native failure is recorded as the last error code, and Save returns false.
                    if (ret <= 0 || ret > 1000)
                    {
                        this._ErrUtil.SetLastErrCode(ret);
                        bResult = false;
                    }
                    else
                    {
                        ret = this._ufioimg.Save();

                        if (ret <= 0 || ret > 1000)
                        {
                            this._ErrUtil.SetLastErrCode(ret);
                            bResult = false;
                        }
                    }
                }

            }
            catch (System.Exception)
            {
                bResult = false;
            }
            finally
            {
                if (bmp != null)
                {
                    bmp.Dispose();
                    bmp = null;
                }
                if (hBitmap != IntPtr.Zero)
                {
                    DeleteObject(hBitmap);
                    hBitmap = IntPtr.Zero;
                }
                // Closes the native object whether saving succeeded or not. A later save therefore
                // reopens the file from disk.
                CloseFile();
            }
            return bResult;
        }

        /// <summary>
        ///  Set image to file
        /// </summary>	
        /// <param name="strFileName">save file name</param>
        /// <param name="nFileType">file format</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool SaveAs(string strFileName, UFIOIMG_FILE_FORMAT nFileType)
        {
            // Opens the source file first only when a path is set and nothing is open. Without a
            // path, `SaveImageToFile` creates an empty native object instead. `FORMAT_SRC` takes
            // the format from the source file's extension, while `FORMAT_DEST` takes it from
            // `strFileName`.
            bool bResult = true;

            this._ErrUtil.ResetLastErrCode();

            if (this._ufioimg == null && this._strFileFullPath != null)
            {
                if (this._strFileFullPath.Length > 0)
                {
                    bResult = OpenFile();

                    if (bResult == false)
                        return false;
                    if (this._ufioimg == null)
                    {
                        return false;
                    }
                }
            }

            bResult = SaveImageToFile(strFileName, nFileType);
            return bResult;
        }

        /// <summary>
        /// Save source image to uncompression file
        /// </summary>		
        /// <param name="strFileName">the file name to be saved</param>
        /// <param name="nFileType">the file format</param>		
        private bool SaveImageToFile(string strFileName, UFIOIMG_FILE_FORMAT nFileType)
        {
            // A null or empty target name returns false before any native object is created.
            if (strFileName == null)
            {
                return false;
            }
            if (strFileName.Length <= 0)
            {
                return false;
            }

            if (this._cacheFullSizeImage == null)
            {
                return false;
            }
            if (this._ufioimg == null)
            {
                this._ufioimg = new UFIOImageClass();
            }
            Bitmap gdibitmap = null;
            IntPtr hgdiBitmap = IntPtr.Zero;
            bool bSuccess = true;
            int errorcode = 0;
            try
            {
                // An unknown format returns false with no error code, and the `finally` block
                // still closes the native object. For example, "out.JPG" with `FORMAT_DEST` maps
                // to `IMGFMT_JPG`, but "out.jpeg" gives `IMGFMT_NONE` and the save is refused.
                UFIO_FILE_FORMAT imgFormat = ConvertImageFileType(strFileName, nFileType);
                if (imgFormat == UFIO_FILE_FORMAT.IMGFMT_NONE)
                    return false;

                gdibitmap = BitmapSourceToBitmap(this._cacheFullSizeImage);

                using (gdibitmap)
                {
                    hgdiBitmap = gdibitmap.GetHbitmap();

                    errorcode = this._ufioimg.SetImageHBitmap((uint)hgdiBitmap);

                    // As in Save, a native failure sets the error code, and the method returns
                    // false.
                    if (errorcode <= 0 || errorcode > 1000)
                    {
                        this._ErrUtil.SetLastErrCode(errorcode);
                        bSuccess = false;
                    }
                    else
                    {
                        errorcode = this._ufioimg.SaveToFile(strFileName, imgFormat);

                        if (errorcode <= 0 || errorcode > 1000)
                        {
                            this._ErrUtil.SetLastErrCode(errorcode);
                            bSuccess = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                bSuccess = false;
            }
            finally
            {
                if (gdibitmap != null)
                {
                    gdibitmap.Dispose();
                    gdibitmap = null;
                }
                if (hgdiBitmap != IntPtr.Zero)
                {
                    DeleteObject(hgdiBitmap);
                    hgdiBitmap = IntPtr.Zero;
                }
                CloseFile();
            }
            return bSuccess;
        }

        private void CloseFile()
        {
            // Closes the native image, then drops every managed reference to the COM object
            // through `Release` before clearing the field. Exceptions are swallowed. If
            // `CloseImage` or the release throws, `_ufioimg` keeps its old value.
            try
            {
                lock (this.lockCloseFile)
                {
                    if (this._ufioimg == null)
                        return;

                    this._ufioimg.CloseImage();
                    Release(this._ufioimg);
                    this._ufioimg = null;
                }
            }
            catch (Exception)
            {

            }

        }

        private UFIO_FILE_FORMAT ConvertImageFileType(string strFileName, UFIOIMG_FILE_FORMAT nFileType)
        {
            // An enum value with no case keeps `IMGFMT_NONE`, which every caller treats as a
            // refusal to save.
            UFIO_FILE_FORMAT imgFormat = UFIO_FILE_FORMAT.IMGFMT_NONE;
            switch (nFileType)
            {
                // FORMAT_SRC takes the format from FullPath's extension, by the rules FORMAT_DEST
                // applies to the destination's name. A null or empty FullPath gives IMGFMT_NONE.
                case UFIOIMG_FILE_FORMAT.FORMAT_SRC:
                    {
                        if (FullPath == null)
                        {
                            imgFormat = UFIO_FILE_FORMAT.IMGFMT_NONE;
                        }
                        else
                            if (FullPath.Length <= 0)
                            {
                                imgFormat = UFIO_FILE_FORMAT.IMGFMT_NONE;
                            }
                            else
                            {
                                // Recurses once with `FullPath` treated as a destination name.
                                // `FORMAT_DEST` does not recurse again, so this cannot loop.
                                imgFormat = ConvertImageFileType(FullPath, UFIOIMG_FILE_FORMAT.FORMAT_DEST);
                            }
                        break;
                    }
                case UFIOIMG_FILE_FORMAT.FORMAT_DEST:
                    //use file extend name
                    {
                        if (strFileName == null)
                        {
                            imgFormat = UFIO_FILE_FORMAT.IMGFMT_NONE;
                        }
                        else
                            if (strFileName.Length <= 0)
                            {
                                imgFormat = UFIO_FILE_FORMAT.IMGFMT_NONE;
                            }
                            else
                            {
                                imgFormat = UFIO_FILE_FORMAT.IMGFMT_NONE;

                                // Compares the extension without its dot and ignoring case, so
                                // "a.TIF" gives `IMGFMT_TIF`, while "a.tiff" and a name with no
                                // extension both stay `IMGFMT_NONE`.
                                string strExt = Path.GetExtension(strFileName).TrimStart('.');
                                if (string.Compare(strExt, "bmp", true) == 0)
                                {
                                    imgFormat = UFIO_FILE_FORMAT.IMGFMT_BMP;
                                }
                                else
                                    if (string.Compare(strExt, "jpg", true) == 0)
                                    {
                                        imgFormat = UFIO_FILE_FORMAT.IMGFMT_JPG;
                                    }
                                    else
                                        if (string.Compare(strExt, "png", true) == 0)
                                        {
                                            imgFormat = UFIO_FILE_FORMAT.IMGFMT_PNG;
                                        }
                                        else
                                            if (string.Compare(strExt, "gif", true) == 0)
                                            {
                                                imgFormat = UFIO_FILE_FORMAT.IMGFMT_GIF;
                                            }
                                            else
                                                if (string.Compare(strExt, "tif", true) == 0)
                                                {
                                                    imgFormat = UFIO_FILE_FORMAT.IMGFMT_TIF;
                                                }
                                                else
                                                    if (string.Compare(strExt, "ufo", true) == 0)
                                                    {
                                                        imgFormat = UFIO_FILE_FORMAT.IMGFMT_UFO;
                                                    }
                                                    else
                                                        if (string.Compare(strExt, "psp", true) == 0)
                                                        {
                                                            imgFormat = UFIO_FILE_FORMAT.IMGFMT_PSP;
                                                        }
                                                        else
                                                            if (string.Compare(strExt, "tga", true) == 0)
                                                            {
                                                                imgFormat = UFIO_FILE_FORMAT.IMGFMT_TGA;
                                                            }
                                                            else
                                                                if (string.Compare(strExt, "raw", true) == 0)
                                                                {
                                                                    imgFormat = UFIO_FILE_FORMAT.IMGFMT_RAW;
                                                                }

                            }

                        break;
                    }
                case UFIOIMG_FILE_FORMAT.FORMAT_BMP:
                    {
                        imgFormat = UFIO_FILE_FORMAT.IMGFMT_BMP;
                        break;
                    }

                case UFIOIMG_FILE_FORMAT.FORMAT_GIF:
                    {
                        imgFormat = UFIO_FILE_FORMAT.IMGFMT_GIF;
                        break;
                    }

                case UFIOIMG_FILE_FORMAT.FORMAT_JPG:
                    {
                        imgFormat = UFIO_FILE_FORMAT.IMGFMT_JPG;
                        break;
                    }

                case UFIOIMG_FILE_FORMAT.FORMAT_PNG:
                    {
                        imgFormat = UFIO_FILE_FORMAT.IMGFMT_PNG;
                        break;
                    }

                case UFIOIMG_FILE_FORMAT.FORMAT_PSP:
                    {
                        imgFormat = UFIO_FILE_FORMAT.IMGFMT_PSP;
                        break;
                    }

                case UFIOIMG_FILE_FORMAT.FORMAT_TIF:
                    {
                        imgFormat = UFIO_FILE_FORMAT.IMGFMT_TIF;
                        break;
                    }

                case UFIOIMG_FILE_FORMAT.FORMAT_UFO:
                    {
                        imgFormat = UFIO_FILE_FORMAT.IMGFMT_UFO;
                        break;
                    }
                case UFIOIMG_FILE_FORMAT.FORMAT_TGA:
                    {
                        imgFormat = UFIO_FILE_FORMAT.IMGFMT_TGA;
                        break;
                    }
                case UFIOIMG_FILE_FORMAT.FORMAT_RAW:
                    {
                        imgFormat = UFIO_FILE_FORMAT.IMGFMT_RAW;
                        break;
                    }
            }
            return imgFormat;
        }
        /// <summary>
        /// Gets UFIO image HBITMAP and convert the image to WPF image.
        /// </summary>	
        /// <param name="uihBitmap">UFIO HBItMAP</param>
        /// <param name="nSize">Resize the image if this value > 0.</param>
        /// <returns>BitmapSource</returns>
        private BitmapSource GetUFIOImgToImageSource(uint uihBitmap, int nSize)
        {
            // A zero handle returns null at once. Otherwise the incoming handle is copied into a
            // GDI+ bitmap, optionally scaled, turned into a new HBITMAP and copied into WPF. Only
            // the new HBITMAP is deleted here; the incoming handle is left as it came. Any
            // exception gives null.
            BitmapSource wpfbitmapSource = null;
            if (uihBitmap == 0)
            {
                return null;
            }
            Bitmap bitmap = null;
            Bitmap unscaledBitmap = null;

            IntPtr hBitmap = IntPtr.Zero;
            try
            {
                bitmap = Bitmap.FromHbitmap((IntPtr)uihBitmap);
                if (nSize > 0)
                {
                    // unscaledBitmap keeps the bitmap as it came, and only the scaled one goes to
                    // the using block. If ResizeImage returns null, GetHbitmap throws and the
                    // catch returns null.
                    unscaledBitmap = bitmap;
                    bitmap = ResizeImage(unscaledBitmap, nSize);
                }
                using (bitmap)
                {
                    hBitmap = bitmap.GetHbitmap();
                }
                // `Int32Rect.Empty` takes the whole bitmap. The code deletes the HBITMAP in the
                // `finally` block right after this call, relying on the WPF bitmap not needing the
                // handle from then on.
                wpfbitmapSource = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

            }
            catch (Exception)
            {
                wpfbitmapSource = null;
            }
            finally
            {
                if (bitmap != null)
                {
                    bitmap.Dispose();
                    bitmap = null;
                }
                if (hBitmap != IntPtr.Zero)
                {
                    DeleteObject(hBitmap);
                    hBitmap = IntPtr.Zero;
                }
            }

            return wpfbitmapSource;
        }

        /// <summary>
        /// Converts Screen-size WPF image to bitmap.
        /// </summary>	
        /// <param name="srs">BitmapSource</param>
        /// <returns>Bitmap</returns>
        private Bitmap BitmapSourceToBitmap(BitmapSource srs)
        {
            // Returns null on any exception, including a null `srs`. The `unsafe` block needs the
            // project to allow unsafe code.
            Bitmap btm = null;

            try
            {
                // The pixels are copied as Pbgra32, whose byte order is that of Format32bppPArgb.
                if (srs.Format != PixelFormats.Pbgra32)
                {
                    srs = new FormatConvertedBitmap(srs, PixelFormats.Pbgra32, null, 0);
                }
                int width = srs.PixelWidth;
                int height = srs.PixelHeight;
                // Bytes per row. For example, a 100-pixel-wide `Pbgra32` image has 32 bits per
                // pixel, so (32+7)/8 is 4 and the stride is 400, making the buffer height times
                // 400 bytes.
                int stride = width * ((srs.Format.BitsPerPixel + 7) / 8);

                byte[] bits = new byte[height * stride];
                srs.CopyPixels(bits, stride, 0);

                unsafe
                {
                    fixed (byte* pB = bits)
                    {
                        IntPtr ptr = new IntPtr(pB);
                        // The GDI+ bitmap is labelled premultiplied 32-bit ARGB, the format the
                        // pixels were copied in. It wraps the pinned array, so it is copied before
                        // the fixed block ends, and the result owns its pixels.
                        using (Bitmap wrapped = new Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, ptr))
                        {
                            btm = new Bitmap(wrapped);
                        }
                    }
                }

            }
            catch (Exception)
            {

            }
            return btm;
        }

        /// <summary>
        /// Create a WPF image
        /// </summary>
        /// <param name="source">ImageSource</param>	
        /// <param name="nSize">a new width</param>
        /// <returns>BitmapSource</returns>
        private ImageSource CreateResizedImage(ImageSource source, double nSize)
        {
            // Scales so the longer side equals `nSize` and keeps the aspect ratio. For example,
            // 600x800 with `nSize` 200 gives 150x200. Size 0 keeps the source size, and a negative
            // size returns null. Sizes are in device-independent units, and the render target is
            // created at 96 dpi, so those units become pixels.
            double width = 0;
            double height = 0;
            double newWidth = 0;
            double newHeight = 0;

            if (nSize < 0)
                return null;
            if (nSize == 0)
            {
                newWidth = source.Width;
                newHeight = source.Height;
            }
            else
            {
                width = source.Width;
                height = source.Height;
                if (width <= 0 || height <= 0)
                {
                    return null;
                }
                if (width >= height)
                {
                    newWidth = nSize;
                    newHeight = nSize * height / width;
                }
                else
                {
                    newHeight = nSize;
                    newWidth = nSize * width / height;
                }
            }
            var rect = new Rect(0, 0, newWidth, newHeight);
            var gpVisual = new DrawingVisual();
            using (DrawingContext gpContext = gpVisual.RenderOpen())
            {
                gpContext.DrawImage(source, rect);
            }

            {
                // The cast to `int` truncates. For example, 1000x333 at `nSize` 200 gives a height
                // of 66.6, rendered as 66 pixels. The frozen result can be shared across threads.
                RenderTargetBitmap bitmap = new RenderTargetBitmap((int)rect.Width, (int)rect.Height, 96, 96, PixelFormats.Default);
                bitmap.Render(gpVisual);

                if (bitmap != null)
                {
                    bitmap.Freeze();
                }
                return bitmap;
            }

        }

        /// <summary>
        /// Scale Bitmap
        /// </summary>
        /// <param name="imgPhoto">gdi+ image</param>
        /// <returns>Bitmap</returns>
        private Bitmap ResizeImage(Bitmap imgPhoto, int nSize)
        {

            // Scales by the longer side. For example, 4000x3000 with `nSize` 500 gives a factor of
            // 0.125 and a 500x375 result. If a side truncates to 0, such as 1000x1 at `nSize` 100,
            // `new Bitmap` throws, and `GetUFIOImgToImageSource` catches it and returns null.
            if (nSize <= 0)
            {
                return null;
            }
            if (imgPhoto == null)
            {
                return null;
            }
            int sourceWidth = imgPhoto.Width;
            int sourceHeight = imgPhoto.Height;

            int sourceX = 0;
            int sourceY = 0;
            int destX = 0;
            int destY = 0;
            float nPercent = 0;

            if (sourceWidth >= sourceHeight)
            {
                nPercent = (float)nSize / sourceWidth;
            }
            else
            {
                nPercent = (float)nSize / sourceHeight;
            }
            int destWidth = (int)(sourceWidth * nPercent);
            int destHeight = (int)(sourceHeight * nPercent);

            Bitmap bmPhoto = new Bitmap(destWidth, destHeight, imgPhoto.PixelFormat);
            bmPhoto.SetResolution(imgPhoto.HorizontalResolution, imgPhoto.VerticalResolution);

            Graphics grPhoto = Graphics.FromImage(bmPhoto);
            grPhoto.Clear(System.Drawing.Color.Red);
            grPhoto.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            // The destination starts one pixel above and left of the bitmap and is one pixel
            // larger each way, so the drawn image reaches every edge. The red fill remains only
            // where no image pixels land.
            grPhoto.DrawImage(imgPhoto, new System.Drawing.Rectangle(destX - 1, destY - 1, destWidth + 1, destHeight + 1), new System.Drawing.Rectangle(sourceX, sourceY, sourceWidth, sourceHeight), GraphicsUnit.Pixel);

            grPhoto.Dispose();
            return bmPhoto;
        }

        /// <summary>
        /// Get orientation
        /// </summary>
        private uint GetOrientation(string strFileName)
        {
            // Reads EXIF tag 0x112, the standard Orientation tag, taking the first byte of its
            // stored value. It returns 0 when the tag is absent. `Image.FromFile` throws on
            // unreadable files, and the callers' `catch` blocks handle that. The `using` block
            // releases the file afterward.
            uint orientation = 0;

            using (System.Drawing.Image myimg = System.Drawing.Image.FromFile(strFileName))
            {
                foreach (System.Drawing.Imaging.PropertyItem pr in myimg.PropertyItems)
                {
                    if (pr.Id == 0x112)
                        orientation = pr.Value[0];
                }
            }

            return orientation;
        }

        private void RotateBitmapSourceByOrientation(ref TransformGroup group, uint ExifOrientation)
        {
            // Maps EXIF orientations 2 through 8 to WPF transforms, applied in the order they are
            // added. Positive angles in WPF rotate clockwise, so 6 turns the image 90 degrees
            // clockwise and 8 turns it 270. Value 1 and any value outside 1 through 8 add nothing.
            switch (ExifOrientation)
            {
                case 1:
                    break;
                case 2:
                    group.Children.Add(new ScaleTransform(-1, 1));
                    break;
                case 3:
                    group.Children.Add(new RotateTransform(180));
                    break;
                case 4:
                    group.Children.Add(new ScaleTransform(1, -1));
                    break;
                case 5:
                    group.Children.Add(new RotateTransform(90));
                    group.Children.Add(new ScaleTransform(-1, 1));
                    break;
                case 6:
                    group.Children.Add(new RotateTransform(90));
                    break;
                case 7:
                    group.Children.Add(new RotateTransform(270));
                    group.Children.Add(new ScaleTransform(-1, 1));
                    break;
                case 8:
                    group.Children.Add(new RotateTransform(270));
                    break;
            }
        }

        private BitmapSource GetRotatedBitmapSource(string strFileName, int nDecodePixelWidth)
        {
            BitmapSource bitmapSource = null;
            TransformedBitmap transBI = null;
            // `OnLoad` reads the whole file during `EndInit`, so the file is not held afterwards.
            // `IgnoreImageCache` makes WPF decode the file again, not reuse an earlier decode of
            // the same path. An absolute URI is required, so a relative path throws here. Only the
            // width is fixed when decoding.
            BitmapImage bi = new BitmapImage();
            bi.DecodeFailed += new EventHandler<ExceptionEventArgs>(bi_DecodeFailed);
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bi.UriSource = new Uri(strFileName, UriKind.Absolute);
            if (nDecodePixelWidth > 0)
            {
                bi.DecodePixelWidth = nDecodePixelWidth;
            }
            bi.EndInit();

            uint ExifOrientation = GetOrientation(strFileName);

            TransformGroup group = new System.Windows.Media.TransformGroup();
            // Missing orientation (0) or orientation 1 keeps the plain decoded image. Values 2
            // through 8 wrap it in a `TransformedBitmap`, which swaps width and height for 90 and
            // 270 degree turns.
            if (ExifOrientation > 1 && ExifOrientation < 9)
            {
                RotateBitmapSourceByOrientation(ref group, ExifOrientation);
                transBI = new TransformedBitmap(bi, group);
            }

            if (bi != null)
            {
                bi.Freeze();
            }
            if (transBI != null)
            {
                transBI.Freeze();
                bitmapSource = transBI;
            }
            else
            {
                bitmapSource = bi;
            }

            return bitmapSource;
        }

        /// <summary>
        /// Raised when WPF reports a decode failure on the `BitmapImage` path. The sender passed on
        /// is the `BitmapImage`, not this item.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> DecodeByBitmapImageFail;

        void bi_DecodeFailed(object sender, ExceptionEventArgs e)
        {
            if (this.DecodeByBitmapImageFail != null)
                this.DecodeByBitmapImageFail(sender, e);
        }

        private void Release(Object comObj)
        {
            // `ReleaseComObject` returns the wrapper's remaining reference count, so looping until
            // it reaches 0 drops every reference this process holds through the wrapper. Any other
            // managed reference to the same wrapper would be unusable afterwards, which is why
            // `CloseFile` clears the field next.
            int nRetVal;
            do
            {
                nRetVal = System.Runtime.InteropServices.Marshal.ReleaseComObject(comObj);
            }
            while (nRetVal > 0);
        }

        /// <summary>
        /// Only closes an open native object. Cached images, settings and event subscribers are
        /// kept, and later calls can reopen the file. Because it is synchronized on the item, it
        /// waits for any running synchronized operation on the same item.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Dispose()
        {
            this._ErrUtil.ResetLastErrCode();

            if (this._ufioimg != null)
            {
                CloseFile();
            }
        }
    }
}
