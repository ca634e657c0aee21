// Stand-in for the native image library's COM interop (UFIOImageCOMLib), which cannot be had
// here. It does the work with System.Drawing and holds only the members that MediaLibraryWrapper
// calls. Results follow the native library: 1 is success, a failure is the number of its
// UFIOIMG_ERR_CODE.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace UFIOImageCOMLib
{
    public enum UFIO_FILE_FORMAT
    {
        IMGFMT_NONE,
        IMGFMT_BMP,
        IMGFMT_JPG,
        IMGFMT_PNG,
        IMGFMT_GIF,
        IMGFMT_TIF,
        IMGFMT_UFO,
        IMGFMT_PSP,
        IMGFMT_TGA,
        IMGFMT_RAW
    }

    public interface IUFIOImage
    {
        int LoadImageFile(string strFileName);
        uint GetImageHBitmap(ref short errorCode);
        void ReleaseImage();
        uint GetImagePreviewHBitmap(short nSize, ref short errorCode);
        void ReleasePreviewImage();
        uint GetSuitableHBitmap(short nSize, ref short errorCode);
        int ResizeImage(short nSize);
        int SaveToFile(string strFileName, UFIO_FILE_FORMAT nFormat);
        int SetImageHBitmap(uint hBitmap);
        int Save();
        void CloseImage();
    }

    public class UFIOImageClass : IUFIOImage
    {
        // The numbers of the UFIOIMG_ERR_CODE values this stand-in reports.
        private const short ERR_NONE = 1;
        private const short ERR_SAVE_NOT_SUPPORT = 4001;
        private const short ERR_FILE_CREATE_ERR = 4002;
        private const short ERR_FILE_OPEN = 4003;
        private const short ERR_FILE_NOT_SUPPORT = 4019;
        private const short ERR_INVALID_PARAMETER = 4026;
        private const short ERR_FILE_NOT_FOUND = 4027;

        private Bitmap _image;
        private string _strFileName;
        private ImageFormat _fileFormat;
        private readonly List<IntPtr> _hBitmaps = new List<IntPtr>();

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public int LoadImageFile(string strFileName)
        {
            CloseImage();
            if (!File.Exists(strFileName))
            {
                return ERR_FILE_NOT_FOUND;
            }
            try
            {
                // Copied so that the file is not held open while the image is in use.
                using (Image image = Image.FromFile(strFileName))
                {
                    _image = new Bitmap(image);
                    _fileFormat = image.RawFormat;
                }
            }
            catch (Exception)
            {
                return ERR_FILE_NOT_SUPPORT;
            }
            _strFileName = strFileName;
            return ERR_NONE;
        }

        /// <summary>
        /// Each handle is a new GDI bitmap that this object owns and deletes in CloseImage.
        /// </summary>
        public uint GetImageHBitmap(ref short errorCode)
        {
            return GetHBitmap(_image, ref errorCode);
        }

        public void ReleaseImage()
        {
            // The caller reads the handle after this call, so it stays until CloseImage.
        }

        public uint GetImagePreviewHBitmap(short nSize, ref short errorCode)
        {
            if (_image != null && Math.Max(_image.Width, _image.Height) <= nSize)
            {
                return GetHBitmap(_image, ref errorCode);
            }
            using (Bitmap preview = Scale(nSize))
            {
                return GetHBitmap(preview, ref errorCode);
            }
        }

        public void ReleasePreviewImage()
        {
        }

        public uint GetSuitableHBitmap(short nSize, ref short errorCode)
        {
            using (Bitmap suitable = Scale(nSize))
            {
                return GetHBitmap(suitable, ref errorCode);
            }
        }

        public int ResizeImage(short nSize)
        {
            Bitmap resized = Scale(nSize);
            if (resized == null)
            {
                return MissingBitmapError();
            }
            _image.Dispose();
            _image = resized;
            return ERR_NONE;
        }

        public int SaveToFile(string strFileName, UFIO_FILE_FORMAT nFormat)
        {
            switch (nFormat)
            {
                case UFIO_FILE_FORMAT.IMGFMT_BMP:
                    return SaveImage(strFileName, ImageFormat.Bmp);
                case UFIO_FILE_FORMAT.IMGFMT_JPG:
                    return SaveImage(strFileName, ImageFormat.Jpeg);
                case UFIO_FILE_FORMAT.IMGFMT_PNG:
                    return SaveImage(strFileName, ImageFormat.Png);
                case UFIO_FILE_FORMAT.IMGFMT_GIF:
                    return SaveImage(strFileName, ImageFormat.Gif);
                case UFIO_FILE_FORMAT.IMGFMT_TIF:
                    return SaveImage(strFileName, ImageFormat.Tiff);
                default:
                    return ERR_SAVE_NOT_SUPPORT;
            }
        }

        public int SetImageHBitmap(uint hBitmap)
        {
            Bitmap image;
            try
            {
                image = Image.FromHbitmap((IntPtr)hBitmap);
            }
            catch (Exception)
            {
                return ERR_INVALID_PARAMETER;
            }
            if (_image != null)
            {
                _image.Dispose();
            }
            _image = image;
            return ERR_NONE;
        }

        /// <summary>
        /// Writes the current image back to the file that LoadImageFile loaded, in its format.
        /// </summary>
        public int Save()
        {
            if (_strFileName == null)
            {
                return ERR_FILE_OPEN;
            }
            return SaveImage(_strFileName, _fileFormat);
        }

        /// <summary>
        /// Frees the image and the handles handed out for it; the loaded file's name stays for a
        /// later Save. A handle given to SetImageHBitmap stays the caller's.
        /// </summary>
        public void CloseImage()
        {
            foreach (IntPtr hBitmap in _hBitmaps)
            {
                DeleteObject(hBitmap);
            }
            _hBitmaps.Clear();
            if (_image != null)
            {
                _image.Dispose();
                _image = null;
            }
        }

        private uint GetHBitmap(Bitmap image, ref short errorCode)
        {
            if (image == null)
            {
                errorCode = MissingBitmapError();
                return 0;
            }
            errorCode = ERR_NONE;
            IntPtr hBitmap = image.GetHbitmap();
            _hBitmaps.Add(hBitmap);
            return (uint)hBitmap.ToInt64();
        }

        private short MissingBitmapError()
        {
            return (_image == null) ? ERR_FILE_OPEN : ERR_INVALID_PARAMETER;
        }

        /// <summary>
        /// A copy of the current image with its longer side nSize, or null.
        /// </summary>
        private Bitmap Scale(short nSize)
        {
            if (_image == null || nSize <= 0)
            {
                return null;
            }
            double factor = (double)nSize / Math.Max(_image.Width, _image.Height);
            int width = Math.Max(1, (int)Math.Round(_image.Width * factor));
            int height = Math.Max(1, (int)Math.Round(_image.Height * factor));
            return new Bitmap(_image, width, height);
        }

        private int SaveImage(string strFileName, ImageFormat format)
        {
            if (_image == null)
            {
                return ERR_FILE_OPEN;
            }
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
            {
                if (codec.FormatID == format.Guid)
                {
                    try
                    {
                        _image.Save(strFileName, format);
                    }
                    catch (Exception)
                    {
                        return ERR_FILE_CREATE_ERR;
                    }
                    return ERR_NONE;
                }
            }
            return ERR_SAVE_NOT_SUPPORT;
        }
    }
}
