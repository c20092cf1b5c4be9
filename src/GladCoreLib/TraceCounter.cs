using System;

namespace GladCoreLib
{
    /// <summary>
    /// The client's counters, read and set by id. Once ClientShell.TraceCounterWin has mapped the
    /// shared counter block they live there, so every process of the client sees the same values;
    /// until then they are this process's own.
    /// </summary>
    public static class TraceCounter
    {
        public const uint MaxCounters = 1024;
        public const uint WOS_TERM_MODE_ID = 60;
        public const uint TRACE_LEVEL_ID = 61;
        public const uint WOS_IS_OFFLINE_EX_ID = 62;
        public const uint DRIVE_LETTER_ID = 63;
        public const uint BANDWIDTH_INBOUND_ID = 83;
        public const uint BANDWIDTH_OUTBOUND_ID = 84;

        private static readonly uint[] mLocal = new uint[MaxCounters];
        private static unsafe uint* mShared = null;

        public static unsafe void Attach(IntPtr block)
        {
            mShared = (uint*)block.ToPointer();
        }

        public static unsafe uint GetCounter(uint id)
        {
            if (id >= MaxCounters) return 0;
            return mShared != null ? mShared[id] : mLocal[id];
        }

        public static unsafe void SetCounter(uint id, uint value)
        {
            if (id >= MaxCounters) return;
            if (mShared != null) mShared[id] = value;
            else mLocal[id] = value;
        }

        /// <summary>
        /// Bytes per second received from and sent to the cloud, as the native engine counts them.
        /// </summary>
        public static long WOS_BANDWIDTH_INBOUND
        {
            get { return GetCounter(BANDWIDTH_INBOUND_ID); }
        }

        public static long WOS_BANDWIDTH_OUTBOUND
        {
            get { return GetCounter(BANDWIDTH_OUTBOUND_ID); }
        }

        /// <summary>
        /// Set when the client runs in a terminal-server session.
        /// </summary>
        public static bool WOS_TERM_MODE
        {
            get { return GetCounter(WOS_TERM_MODE_ID) != 0; }
        }

        /// <summary>
        /// Set while the client runs offline (started without an answer from the cloud).
        /// </summary>
        public static bool WOS_IS_OFFLINE_EX
        {
            get { return GetCounter(WOS_IS_OFFLINE_EX_ID) != 0; }
            set { SetCounter(WOS_IS_OFFLINE_EX_ID, value ? 1u : 0u); }
        }

        /// <summary>
        /// The letter of the mounted client drive ("Q"), or null while none is mounted.
        /// </summary>
        public static string GetDriveLetter()
        {
            uint c = GetCounter(DRIVE_LETTER_ID);
            return c == 0 ? null : ((char)c).ToString();
        }

        /// <summary>
        /// Set by the code that mounts the client drive; null or empty when it is unmounted.
        /// </summary>
        public static void SetDriveLetter(string DriveLetter)
        {
            SetCounter(DRIVE_LETTER_ID, string.IsNullOrEmpty(DriveLetter) ? 0u : char.ToUpperInvariant(DriveLetter[0]));
        }
    }
}
