/*
 * Keeps the last native error code for one wrapper instance and turns native UFIOImage return
 * codes into .NET exceptions. SetLastErrCode and GetLastErrCode store and read an int cast to
 * UFIOIMG_ERR_CODE, and ResetLastErrCode sets it back to ERR_NONE. The static CheckErrorAndThrow
 * needs no instance and groups related codes so that each group raises one exception type.
 */
using System;
using System.IO;
using UFIOImageCOMLib;

namespace Cyrofen.GoldenGate.UFIOImageWrapper
{
    public class UFIOImageErrorUtil
    {
        /// <summary>
        /// Starts at ERR_NONE, so GetLastErrCode reports no error until SetLastErrCode runs; each
        /// instance holds its own value.
        /// </summary>
        private UFIOIMG_ERR_CODE _nErrCode = UFIOIMG_ERR_CODE.ERR_NONE;

        /// <summary>
        /// The int is cast with no range check, so a value outside the enum is stored as an unnamed
        /// UFIOIMG_ERR_CODE, and each call overwrites the previous code.
        /// </summary>
        public void SetLastErrCode(int nRet)
        {
            _nErrCode = (UFIOIMG_ERR_CODE)nRet;

            return;
        }

        public UFIOIMG_ERR_CODE GetLastErrCode()
        {
            return _nErrCode;
        }

        public void ResetLastErrCode()
        {
            _nErrCode = UFIOIMG_ERR_CODE.ERR_NONE;

            return;
        }
        
        /// <summary>
        /// Callers pass the raw return of a native call. Memory codes give OutOfMemoryException,
        /// disk-space codes give IOException, format codes give FileFormatException, and open,
        /// create or save codes give a plain Exception. Each exception has a fixed message that
        /// does not include the code.
        /// </summary>
        public static void CheckErrorAndThrow(int nRet)
        {
            UFIOIMG_ERR_CODE err = (UFIOIMG_ERR_CODE)nRet;
            switch (err)
            {
                case UFIOIMG_ERR_CODE.ERR_MEMORY_NOT_ENOUGH:
                case UFIOIMG_ERR_CODE.ERR_NOT_FREE_ENOUGH_MEMORY:
                case UFIOIMG_ERR_CODE.ERR_NOT_ENOUGH_LOCAL_MEMORY:
                case UFIOIMG_ERR_CODE.ERR_NOT_ENOUGH_GLOBAL_MEMORY:
                    throw new OutOfMemoryException("Memory is not enough to process image.");
                case UFIOIMG_ERR_CODE.ERR_DISK_NOT_ENOUGH:
                case UFIOIMG_ERR_CODE.ERR_NOT_ENOUGH_DISK:
                    throw new IOException("There is not enough space on the disk.");
                case UFIOIMG_ERR_CODE.ERR_SAVE_NOT_SUPPORT:
                case UFIOIMG_ERR_CODE.ERR_NO_FORMATS:
                case UFIOIMG_ERR_CODE.ERR_FILE_NOT_SUPPORT:
                    throw new FileFormatException("File is not supported.");
                // Seven codes share one message, so the exception alone does not tell a caller
                // which of them the native call reported.
                case UFIOIMG_ERR_CODE.ERR_FILE_OPEN:
                case UFIOIMG_ERR_CODE.ERR_CANNOT_OPEN_FILE:
                case UFIOIMG_ERR_CODE.ERR_FILE_UNKNOWN:
                case UFIOIMG_ERR_CODE.ERR_CANNOT_ACCESS_FILE:
                case UFIOIMG_ERR_CODE.ERR_FILE_READ:
                case UFIOIMG_ERR_CODE.ERR_WRONG_FILE:
                case UFIOIMG_ERR_CODE.ERR_FILE_NOT_FOUND:
                    throw new Exception("Open file error.");
                case UFIOIMG_ERR_CODE.ERR_FILE_CREATE_ERR:
                case UFIOIMG_ERR_CODE.ERR_CANNOT_CREATE_FILE:
                    throw new Exception("Create file error.");
                case UFIOIMG_ERR_CODE.ERR_FILE:
                case UFIOIMG_ERR_CODE.ERR_FILE_WRITE:
                case UFIOIMG_ERR_CODE.ERR_WRITE_PROTECTED:
                    throw new Exception("Save file error.");
                // Codes in this group, and any code not named in the switch such as ERR_NONE,
                // reach the break, so the method returns without throwing.
                case UFIOIMG_ERR_CODE.ERR_DISCARDED_MEMORY:
                case UFIOIMG_ERR_CODE.ERR_SHARE_MEMORY:
                case UFIOIMG_ERR_CODE.ERR_SHARE_PROTECTION:
                case UFIOIMG_ERR_CODE.ERR_DISK_READ:
                case UFIOIMG_ERR_CODE.ERR_DISK_WRITE:
                case UFIOIMG_ERR_CODE.ERR_DISKSPACE_WINDIR:
                case UFIOIMG_ERR_CODE.ERR_DISKSPACE_OPWORKDIR:
                case UFIOIMG_ERR_CODE.ERR_INVALID_DRIVE:
                case UFIOIMG_ERR_CODE.ERR_IS_COMPRESSED_DRIVE:
                case UFIOIMG_ERR_CODE.ERR_FREE_DISK_SPACE:
                case UFIOIMG_ERR_CODE.ERR_ILLEAGAL_TEMP_REC_FILENAME:
                case UFIOIMG_ERR_CODE.ERR_TEMPFILE_FAIL:
                case UFIOIMG_ERR_CODE.ERR_INC_FILE:
                case UFIOIMG_ERR_CODE.ERR_SAVE_LOSSY:
                case UFIOIMG_ERR_CODE.ERR_MDI_EXIST:
                case UFIOIMG_ERR_CODE.ERR_ERROR_INI_PATH:
                case UFIOIMG_ERR_CODE.ERR_ILLEGAL_FILENAME:
                case UFIOIMG_ERR_CODE.ERR_INVALID_PATH:
                case UFIOIMG_ERR_CODE.ERR_INVALID_WORKING_DIR:
                case UFIOIMG_ERR_CODE.ERR_INVALID_DIRECTORY:
                case UFIOIMG_ERR_CODE.ERR_OFFSETTABLE_NOT_SUPPORT:
                case UFIOIMG_ERR_CODE.ERR_INVALID_LIBRARY:
                case UFIOIMG_ERR_CODE.ERR_INVALID_PARAMETER:
                case UFIOIMG_ERR_CODE.ERR_IN_OTHER_FILE_FORMAT:
                case UFIOIMG_ERR_CODE.ERR_CANNOT_LOAD_LIBRARY:
                    break;
            }
        }
    }
}
