using System;

namespace GladCoreLib
{
    /// <summary>
    /// The result of a client call: 0 is success, failures carry a 0xDEADxxxx (or native) code and a
    /// reason.
    /// </summary>
    public class WOSRESULT
    {
        public const uint WR_EXCEPTION = 0xDEAD0002;
        public const uint WR_NOT_FOUND_CODE = 0xDEAD0048;

        public uint mErrorCode;
        public string Reason { get; set; }

        public WOSRESULT(uint code)
        {
            mErrorCode = code;
            Reason = code == 0 ? "" : "error 0x" + code.ToString("X8");
        }

        public WOSRESULT(uint code, string reason)
        {
            mErrorCode = code;
            Reason = reason;
        }

        public WOSRESULT(Exception e)
        {
            mErrorCode = WR_EXCEPTION;
            Reason = e.Message;
        }

        /// <summary>
        /// A cloud item that is not there (a new result each time, since Reason can be set).
        /// </summary>
        public static WOSRESULT WR_NOT_FOUND
        {
            get { return new WOSRESULT(WR_NOT_FOUND_CODE, "NotFound"); }
        }

        public bool Success
        {
            get { return mErrorCode == 0; }
        }
    }
}
