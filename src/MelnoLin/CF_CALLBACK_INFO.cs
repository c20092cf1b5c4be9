namespace MelnoLin
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Opaque key of a connected sync root, handed back in every callback and operation.
    /// </summary>
    public struct CF_CONNECTION_KEY
    {
        private readonly long Internal;
    }

    /// <summary>
    /// What the platform passes to every callback, in the native field order. The strings and
    /// blobs are native pointers, valid only while the callback runs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CALLBACK_INFO
    {
        public uint StructSize;
        public CF_CONNECTION_KEY ConnectionKey;
        public IntPtr CallbackContext;
        public IntPtr VolumeGuidName;
        public IntPtr VolumeDosName;
        public uint VolumeSerialNumber;
        public long SyncRootFileId;
        public IntPtr SyncRootIdentity;
        public uint SyncRootIdentityLength;
        public long FileId;
        public long FileSize;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
        /// <summary>
        /// The path of the file or folder from the root of its volume; VolumeDosName goes before it.
        /// </summary>
        public IntPtr NormalizedPath;
        public CF_TRANSFER_KEY TransferKey;
        public byte PriorityHint;
        public IntPtr CorrelationVector;
        /// <summary>
        /// A CF_PROCESS_INFO of the process that caused the callback, when the connection asked
        /// for it.
        /// </summary>
        public IntPtr ProcessInfo;
        public CF_REQUEST_KEY RequestKey;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void CF_CALLBACK([In] ref CF_CALLBACK_INFO CallbackInfo, [In] ref CF_CALLBACK_PARAMETERS CallbackParameters);

    /// <summary>
    /// One entry of the table given to CfConnectSyncRoot; the table ends with an entry of type
    /// CF_CALLBACK_TYPE_NONE. The platform keeps the function pointer, so the delegate must stay
    /// referenced while the root is connected.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_CALLBACK_REGISTRATION
    {
        public CF_CALLBACK_TYPE Type;
        public CF_CALLBACK Callback;
    }

    // The arms of the callback parameter union that PInvokeHelper reads.

    public struct CF_CANCEL
    {
        public CF_CALLBACK_CANCEL_FLAGS Flags;
        public long FileOffset;
        public long Length;
    }

    public struct CF_CLOSECOMPLETION
    {
        public CF_CALLBACK_CLOSE_COMPLETION_FLAGS Flags;
    }

    public struct CF_DEHYDRATE
    {
        public CF_CALLBACK_DEHYDRATE_FLAGS Flags;
        public CF_CALLBACK_DEHYDRATION_REASON Reason;
    }
}
