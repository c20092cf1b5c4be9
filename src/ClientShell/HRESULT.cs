using System;
using System.Runtime.InteropServices;
using GladCoreLib;

namespace ClientShell
{
    /// <summary>
    /// A Windows HRESULT: 4 bytes, so it can be the return value of a P/Invoke.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HRESULT
    {
        private int mValue;

        public HRESULT(int value)
        {
            mValue = value;
        }

        public HRESULT(uint value)
        {
            mValue = unchecked((int)value);
        }

        public static HRESULT SUCCESS { get { return new HRESULT(0); } }
        public static HRESULT E_FAIL { get { return new HRESULT(0x80004005u); } }
        public static HRESULT E_INVALIDARG { get { return new HRESULT(0x80070057u); } }
        public static HRESULT E_ACCESSDENIED { get { return new HRESULT(0x80070005u); } }
        public static HRESULT E_FILENOTFOUND { get { return new HRESULT(0x80070002u); } }
        public static HRESULT E_INSUFFICIENTBUFFER { get { return new HRESULT(0x8007007Au); } }
        public static HRESULT E_ALREADYEXIST { get { return new HRESULT(0x800700B7u); } }
        public static HRESULT E_NOT_CLOUD_FILE { get { return new HRESULT(0x80070178u); } }

        /// <summary>
        /// The severity bit is set.
        /// </summary>
        public bool Failed { get { return mValue < 0; } }

        /// <summary>
        /// The code part (low 16 bits), as HRESULT_CODE gives it.
        /// </summary>
        public int Code { get { return mValue & 0xFFFF; } }

        public int RawValue { get { return mValue; } }

        /// <summary>
        /// Eight hex digits, no prefix: "80070002".
        /// </summary>
        public string HexString { get { return mValue.ToString("X8"); } }

        /// <summary>
        /// A client result as an HRESULT: success, not found, or a failure.
        /// </summary>
        public static HRESULT FromWRESULT(WOSRESULT wr)
        {
            if (wr == null) return E_FAIL;
            if (wr.Success) return SUCCESS;
            if (wr.mErrorCode == WOSRESULT.WR_NOT_FOUND_CODE) return E_FILENOTFOUND;
            return E_FAIL;
        }

        public override string ToString()
        {
            return HexString;
        }
    }
}
