/*
 * Declares the enums shared by the image wrapper: the error codes returned by the UFIOIMG library
 * calls, the two kinds of image load, and the image file formats. Success is ERR_NONE with value
 * 1, not 0. The failure codes are grouped by thousands: memory at 1000, disk at 2000 and file at
 * 4000.
 */
using UFIOImageCOMLib;

using System.Windows;

using System.Windows.Threading;

namespace Cyrofen.GoldenGate.UFIOImageWrapper
{
    /// <summary>
    /// Error codes used by the UFIOIMG Dll apis
    /// </summary>
    public enum UFIOIMG_ERR_CODE : int
    {
        ERR_NONE = 1,
        ERR_MEMORY = 1000,
        ERR_MEMORY_NOT_ENOUGH = 1001,
        ERR_NOT_FREE_ENOUGH_MEMORY = 1002,
        ERR_NOT_ENOUGH_LOCAL_MEMORY = 1003,
        ERR_NOT_ENOUGH_GLOBAL_MEMORY = 1004,
        ERR_DISCARDED_MEMORY = 1005,
        ERR_SHARE_MEMORY = 1006,
        ERR_SHARE_PROTECTION = 1007,
        ERR_DISK = 2000,
        ERR_DISK_NOT_ENOUGH = 2001,
        ERR_DISK_READ = 2002,
        ERR_DISK_WRITE = 2003,
        ERR_DISKSPACE_WINDIR = 2004,
        ERR_DISKSPACE_OPWORKDIR = 2005,
        ERR_INVALID_DRIVE = 2006,
        ERR_NOT_ENOUGH_DISK = 2007,
        ERR_IS_COMPRESSED_DRIVE = 2008,
        ERR_FREE_DISK_SPACE = 2009,

        /// <summary>
        /// ERR_FILE and ERR_FILE_SAVE both have the value 4000, so turning 4000 back into a name,
        /// as ToString does, may give either one.
        /// </summary>
        ERR_FILE = 4000,
        ERR_FILE_SAVE = 4000,    
        ERR_SAVE_NOT_SUPPORT = 4001,
        ERR_FILE_CREATE_ERR = 4002,
        ERR_FILE_OPEN = 4003,
        ERR_CANNOT_OPEN_FILE = 4004,
        ERR_FILE_UNKNOWN = 4005,
        ERR_NO_FORMATS = 4006,
        ERR_CANNOT_ACCESS_FILE = 4007,
        ERR_CANNOT_CREATE_FILE = 4008,
        ERR_ILLEAGAL_TEMP_REC_FILENAME = 4009,
        ERR_TEMPFILE_FAIL = 4010,
        ERR_INC_FILE = 4011,
        ERR_SAVE_LOSSY = 4012,
        ERR_MDI_EXIST = 4013,
        ERR_ERROR_INI_PATH = 4014,
        ERR_ILLEGAL_FILENAME = 4015,
        ERR_INVALID_PATH = 4016,
        ERR_INVALID_WORKING_DIR = 4017,
        ERR_INVALID_DIRECTORY = 4018,
        ERR_FILE_NOT_SUPPORT = 4019,
        ERR_FILE_READ = 4020,
        ERR_FILE_WRITE = 4021,
        ERR_WRITE_PROTECTED = 4022,
        ERR_OFFSETTABLE_NOT_SUPPORT = 4023,
        ERR_WRONG_FILE = 4024,
        ERR_INVALID_LIBRARY = 4025,
        ERR_INVALID_PARAMETER = 4026,
        ERR_FILE_NOT_FOUND = 4027,
        ERR_IN_OTHER_FILE_FORMAT = 4028,
        ERR_CANNOT_LOAD_LIBRARY = 4029,
    }

    /// <summary>
    /// To differentiate the types of image loading
    /// </summary>
    internal enum LOAD_TYPE : int
    {
        /// <summary>
        /// Internal to this assembly: 0 selects a thumbnail load and 1 a full-size load.
        /// </summary>
        Thumbnail = 0,
        FullSize = 1
    }

    public enum UFIOIMG_FILE_FORMAT : int
    {
        /// <summary>
        /// FORMAT_DEST and FORMAT_SRC sit at -1 and 0, outside the concrete formats that run from 1
        /// to 9.
        /// </summary>
        FORMAT_DEST = -1,
        FORMAT_SRC = 0,
        FORMAT_BMP = 1,
        FORMAT_JPG = 2,
        FORMAT_PNG = 3,
        FORMAT_GIF = 4,
        FORMAT_TIF = 5,
        FORMAT_UFO = 6,
        FORMAT_PSP = 7,
        FORMAT_TGA = 8,
        FORMAT_RAW = 9
    }



}
