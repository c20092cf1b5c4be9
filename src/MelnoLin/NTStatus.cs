/*
 * Holds an NT status code as an int, built directly or mapped from a WOSRESULT or HRESULT. Only a
 * few inputs map to a specific code, and every other input becomes STATUS_INVALID_PARAMETER. The
 * constants are uint and are cast to int at each use.
 */
using GladCoreLib;
using System;
using ClientShell;

namespace MelnoLin
{
    public class NTStatus
    {
        /// <summary>
        /// Codes with the top bit set, such as 0xC000000D, become negative ints when cast, so
        /// comparisons must go through the same cast.
        /// </summary>
        public static uint STATUS_SUCCESS = 0;
        public static uint STATUS_NO_MORE_FILES = 0x80000006;
        public static uint STATUS_END_OF_FILE = 0xC0000011;
        public static uint STATUS_NO_SUCH_FILE = 0xC000000F;
        public static uint STATUS_INVALID_PARAMETER = 0xC000000D;
        public static uint STATUS_NOT_IMPLEMENTED = 0xC0000002;
        public static uint STATUS_BUFFER_OVERFLOW = 0x80000005;
        public static uint STATUS_FILE_IS_A_DIRECTORY = 0xC00000BA;
        public static uint STATUS_SHARING_VIOLATION = 0xC0000043;
        public static uint STATUS_OBJECT_NAME_INVALID = 0xC0000033;
        public static uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;
        public static uint STATUS_OBJECT_NAME_COLLISION = 0xC0000035;
        public static uint STATUS_OBJECT_PATH_INVALID = 0xC0000039;
        public static uint STATUS_OBJECT_PATH_NOT_FOUND = 0xC000003A;
        public static uint STATUS_OBJECT_PATH_SYNTAX_BAD = 0xC000003B;
        public static uint STATUS_ACCESS_DENIED = 0xC0000022;
        public static uint STATUS_NOT_SUPPORTED = 0xC00000BB;
        public static uint STATUS_FILE_LOCK_CONFLICT = 0xC0000054;
        public static uint STATUS_LOCK_NOT_GRANTED = 0xC0000055;
        public static uint STATUS_DELETE_PENDING = 0xC0000056;
        public static uint STATUS_DIRECTORY_NOT_EMPTY = 0xC0000101;
        public static uint STATUS_CANNOT_DELETE = 0xC0000121;
        public static uint STATUS_PRIVILEGE_NOT_HELD = 0xC0000061;
        public static uint STATUS_DISK_FULL = 0xC000007F;
        public static NTStatus NTStatus_Success = new NTStatus((int)STATUS_SUCCESS);
        public static NTStatus NTStatus_Denied = new NTStatus((int)STATUS_ACCESS_DENIED);

        public int StatusCode { get; set; }
        /// <summary>
        /// Formats the int as lowercase hex; for a negative int this is its two's-complement form,
        /// e.g. c000000d.
        /// </summary>
        public string HexString { get { return $"{StatusCode:x}"; } }

        public NTStatus(int code)
        {
            StatusCode = code;
        }

        public NTStatus(WOSRESULT wr)
        {
            // Only 0 and WR_NOT_FOUND_CODE get their own codes.
            switch (wr.mErrorCode)
            {
                case 0:
                    StatusCode = (int)STATUS_SUCCESS;
                    break;

                case WOSRESULT.WR_NOT_FOUND_CODE:
                    StatusCode = (int)STATUS_NO_SUCH_FILE;
                    break;

                default:
                    StatusCode = (int)STATUS_INVALID_PARAMETER;
                    break;
            }
        }

        public NTStatus(HRESULT hr)
        {
            // Compares raw values, so only these four HRESULTs are recognised.
            if (hr.RawValue == HRESULT.E_INVALIDARG.RawValue)
                StatusCode = (int)STATUS_INVALID_PARAMETER;
            else if (hr.RawValue == HRESULT.E_FILENOTFOUND.RawValue)
                StatusCode = (int)STATUS_NO_SUCH_FILE;
            else if (hr.RawValue == HRESULT.E_ACCESSDENIED.RawValue)
                StatusCode = (int)STATUS_ACCESS_DENIED;
            else if (hr.RawValue == HRESULT.SUCCESS.RawValue)
                StatusCode = (int)STATUS_SUCCESS;
            else
                StatusCode = (int)STATUS_INVALID_PARAMETER;
        }

        /// <summary>
        /// Any non-zero code counts, including warning codes such as STATUS_NO_MORE_FILES and
        /// STATUS_BUFFER_OVERFLOW.
        /// </summary>
        public bool Failed { get { return StatusCode != (int)STATUS_SUCCESS; } }
    }
}
