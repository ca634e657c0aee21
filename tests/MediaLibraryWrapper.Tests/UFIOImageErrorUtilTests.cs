/*
 * Checks UFIOImageErrorUtil's stored last error code and which exception, if any,
 * CheckErrorAndThrow raises for a code.
 */
using System;
using System.IO;
using Cyrofen.GoldenGate.UFIOImageWrapper;
using Xunit;

namespace MediaLibraryWrapper.Tests
{
    public class UFIOImageErrorUtilTests
    {
        [Fact]
        public void LastErrCodeIsKeptEvenOutsideTheEnumAndResetToNone()
        {
            UFIOImageErrorUtil errInfo = new UFIOImageErrorUtil();

            // 4027 is ERR_FILE_NOT_FOUND, while a number outside the enum such as -7 is stored
            // unchanged.
            errInfo.SetLastErrCode(4027);
            Assert.Equal(UFIOIMG_ERR_CODE.ERR_FILE_NOT_FOUND, errInfo.GetLastErrCode());
            errInfo.SetLastErrCode(-7);
            Assert.Equal(-7, (int)errInfo.GetLastErrCode());
            errInfo.ResetLastErrCode();
            Assert.Equal(UFIOIMG_ERR_CODE.ERR_NONE, errInfo.GetLastErrCode());
        }

        /// <summary>
        /// Assert.Throws with a type requires that exact type, so the Exception rows demand a plain
        /// Exception and not a subclass, and each row also fixes the message.
        /// </summary>
        [Theory]
        [InlineData(UFIOIMG_ERR_CODE.ERR_NOT_ENOUGH_GLOBAL_MEMORY, typeof(OutOfMemoryException), "Memory is not enough to process image.")]
        [InlineData(UFIOIMG_ERR_CODE.ERR_NOT_ENOUGH_DISK, typeof(IOException), "There is not enough space on the disk.")]
        [InlineData(UFIOIMG_ERR_CODE.ERR_SAVE_NOT_SUPPORT, typeof(FileFormatException), "File is not supported.")]
        [InlineData(UFIOIMG_ERR_CODE.ERR_FILE_NOT_FOUND, typeof(Exception), "Open file error.")]
        [InlineData(UFIOIMG_ERR_CODE.ERR_CANNOT_CREATE_FILE, typeof(Exception), "Create file error.")]
        [InlineData(UFIOIMG_ERR_CODE.ERR_FILE_SAVE, typeof(Exception), "Save file error.")]
        public void EachGroupOfCodesThrowsItsException(UFIOIMG_ERR_CODE code, Type exceptionType, string message)
        {
            Exception ex = Assert.Throws(exceptionType, () => UFIOImageErrorUtil.CheckErrorAndThrow((int)code));
            Assert.Equal(message, ex.Message);
        }

        [Theory]
        [InlineData(UFIOIMG_ERR_CODE.ERR_NONE)]
        [InlineData(UFIOIMG_ERR_CODE.ERR_DISK_READ)]
        public void NoneAndSilentCodesThrowNothing(UFIOIMG_ERR_CODE code)
        {
            // Passes only if no exception escapes; ERR_DISK_READ is a failure code that still
            // throws nothing.
            UFIOImageErrorUtil.CheckErrorAndThrow((int)code);
        }
    }
}
