/*
 * Declares the Projected File System and DefineDosDevice imports, with the structs, enums and
 * callback delegates that mirror their native layouts, plus a helper for paths. A provider fills
 * PRJ_CALLBACKS with delegates and PRJ_STARTVIRTUALIZING_OPTIONS, then calls PrjStartVirtualizing
 * to get the context handle. That handle is passed to the other Prj* calls until
 * PrjStopVirtualizing. ProjFS calls the delegates with a PRJ_CALLBACK_DATA pointer. The callbacks
 * answer through PrjFillDirEntryBuffer, PrjWritePlaceholderInfo and PrjWriteFileData, the last one
 * using buffers from PrjAllocateAlignedBuffer. Because every struct is laid out sequentially, its
 * field order and field types must stay as they are to match the native layout.
 */
using System;
using System.Runtime.InteropServices;

namespace ClientShell
{
    /// <summary>
    /// The Projected File System calls (ProjectedFSLib.dll) and DefineDosDevice (kernel32.dll).
    /// Paths given to the Prj* calls that take a context are relative to the virtualization root.
    /// </summary>
    public static class VirtualDisk
    {
        /// <summary>
        /// ExactSpelling binds to the export names exactly as written, with no A or W suffix
        /// lookup.
        /// </summary>
        const string ProjFS = "ProjectedFSLib.dll";

        /// <summary>
        /// The call takes no context, so the root-relative path rule in the class comment does not
        /// cover it. The state it returns can have several flags set at once.
        /// </summary>
        [DllImport(ProjFS, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern HRESULT PrjGetOnDiskFileState(string destinationFileName, out PRJ_FILE_STATE fileState);

        /// <summary>
        /// When the HRESULT fails, failureReason holds the PRJ_UPDATE_FAILURE_CAUSES bits that
        /// blocked the delete. updateFlags says which of those conditions may be overridden.
        /// </summary>
        [DllImport(ProjFS, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern HRESULT PrjDeleteFile(PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT namespaceVirtualizationContext, string destinationFileName,
            PRJ_UPDATE_TYPES updateFlags, out PRJ_UPDATE_FAILURE_CAUSES failureReason);

        /// <summary>
        /// versionInfo is a raw pointer, so IntPtr.Zero can be passed. The instance id is passed by
        /// reference.
        /// </summary>
        [DllImport(ProjFS, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern HRESULT PrjMarkDirectoryAsPlaceholder(string rootPathName, string targetPathName, IntPtr versionInfo, ref Guid virtualizationInstanceID);

        /// <summary>
        /// PRJ_PLACEHOLDER_INFO is a class, so it marshals as the pointer the native call expects;
        /// placeholderInfoSize is its size in bytes, for example
        /// Marshal.SizeOf(typeof(PRJ_PLACEHOLDER_INFO)).
        /// </summary>
        [DllImport(ProjFS, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern HRESULT PrjUpdateFileIfNeeded(PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT namespaceVirtualizationContext, string destinationFileName,
            PRJ_PLACEHOLDER_INFO placeholderInfo, uint placeholderInfoSize, PRJ_UPDATE_TYPES updateFlags, out PRJ_UPDATE_FAILURE_CAUSES failureReason);

        /// <summary>
        /// The native side keeps the function pointers made from the delegates in callbacks, so
        /// those delegate objects must stay referenced until PrjStopVirtualizing returns. Otherwise
        /// the garbage collector can free them while ProjFS still calls them.
        /// </summary>
        [DllImport(ProjFS, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern HRESULT PrjStartVirtualizing(string virtualizationRootPath, ref PRJ_CALLBACKS callbacks, IntPtr instanceContext,
            ref PRJ_STARTVIRTUALIZING_OPTIONS options, out PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT namespaceVirtualizationContext);

        /// <summary>
        /// After this returns, the context must not be passed to any other Prj* call.
        /// </summary>
        [DllImport(ProjFS, ExactSpelling = true)]
        public static extern void PrjStopVirtualizing(PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT namespaceVirtualizationContext);

        [DllImport(ProjFS, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern HRESULT PrjWritePlaceholderInfo(PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT namespaceVirtualizationContext, string destinationFileName,
            PRJ_PLACEHOLDER_INFO placeholderInfo, uint placeholderInfoSize);

        /// <summary>
        /// dataStreamId is the DataStreamId of the PRJ_CALLBACK_DATA being answered. buffer is
        /// meant to come from PrjAllocateAlignedBuffer on the same context.
        /// </summary>
        [DllImport(ProjFS, ExactSpelling = true)]
        public static extern HRESULT PrjWriteFileData(PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT namespaceVirtualizationContext, ref Guid dataStreamId,
            IntPtr buffer, ulong byteOffset, uint length);

        /// <summary>
        /// The size is a size_t, so it is declared as UIntPtr; each buffer it returns is released
        /// with PrjFreeAlignedBuffer.
        /// </summary>
        [DllImport(ProjFS, ExactSpelling = true)]
        public static extern IntPtr PrjAllocateAlignedBuffer(PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT namespaceVirtualizationContext, UIntPtr size);

        [DllImport(ProjFS, ExactSpelling = true)]
        public static extern void PrjFreeAlignedBuffer(IntPtr buffer);

        /// <summary>
        /// dirEntryBufferHandle is the one passed to the get-enumeration callback. When the buffer
        /// is full the returned HRESULT fails, and the entry that did not fit has to be offered
        /// again on the next call.
        /// </summary>
        [DllImport(ProjFS, CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern HRESULT PrjFillDirEntryBuffer(string fileName, ref PRJ_FILE_BASIC_INFO fileBasicInfo, IntPtr dirEntryBufferHandle);

        /// <summary>
        /// The native result is a one-byte BOOLEAN, hence U1 rather than the default four-byte
        /// BOOL.
        /// </summary>
        [DllImport(ProjFS, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool PrjFileNameMatch(string fileNameToCheck, string pattern);

        /// <summary>
        /// Flags 0 defines the device, 2 (DDD_REMOVE_DEFINITION) removes its newest definition.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "DefineDosDeviceW", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DefineDosDevice(uint dwFlags, string lpDeviceName, string lpTargetPath);

        /// <summary>
        /// A root-relative ProjFS path as a cloud path: "a\b.txt" becomes "/a/b.txt", the root "/".
        /// </summary>
        public static string NormalizePath(string p)
        {
            // Backslashes become slashes, leading slashes are stripped, and one is put back. So
            // null or "" gives "/", "\a\b.txt" gives "/a/b.txt", and a trailing separator is kept:
            // "a\" gives "/a/".
            return "/" + (p ?? "").Replace('\\', '/').TrimStart('/');
        }
    }

    /// <summary>
    /// Wraps the opaque pointer-sized handle so it marshals as a single pointer and cannot be
    /// confused with other IntPtr arguments.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT
    {
        public IntPtr Handle;
    }

    /// <summary>
    /// The bits combine, so test them with a mask rather than with equality; 0 means no state bit
    /// is set.
    /// </summary>
    [Flags]
    public enum PRJ_FILE_STATE : uint
    {
        PRJ_FILE_STATE_UNKNOWN = 0,
        PRJ_FILE_STATE_PLACEHOLDER = 0x1,
        PRJ_FILE_STATE_HYDRATED_PLACEHOLDER = 0x2,
        PRJ_FILE_STATE_FULL = 0x8,
        PRJ_FILE_STATE_TOMBSTONE = 0x10,
    }

    [Flags]
    public enum PRJ_UPDATE_TYPES : uint
    {
        PRJ_UPDATE_ALLOW_DIRTY_METADATA = 0x1,
        PRJ_UPDATE_ALLOW_DIRTY_DATA = 0x2,
        PRJ_UPDATE_ALLOW_TOMBSTONE = 0x4,
        PRJ_UPDATE_ALLOW_READ_ONLY = 0x20,
    }

    [Flags]
    public enum PRJ_UPDATE_FAILURE_CAUSES : uint
    {
        PRJ_UPDATE_FAILURE_CAUSE_NONE = 0,
        PRJ_UPDATE_FAILURE_CAUSE_DIRTY_METADATA = 0x1,
        PRJ_UPDATE_FAILURE_CAUSE_DIRTY_DATA = 0x2,
        PRJ_UPDATE_FAILURE_CAUSE_TOMBSTONE = 0x4,
        PRJ_UPDATE_FAILURE_CAUSE_READ_ONLY = 0x8,
    }

    /// <summary>
    /// Not marked Flags, but each value is a single bit, and PRJ_NOTIFICATION_MAPPING ORs them into
    /// a mask.
    /// </summary>
    public enum PRJ_NOTIFICATION : uint
    {
        PRJ_NOTIFICATION_FILE_OPENED = 0x2,
        PRJ_NOTIFICATION_NEW_FILE_CREATED = 0x4,
        PRJ_NOTIFICATION_FILE_OVERWRITTEN = 0x8,
        PRJ_NOTIFICATION_PRE_DELETE = 0x10,
        PRJ_NOTIFICATION_PRE_RENAME = 0x20,
        PRJ_NOTIFICATION_FILE_RENAMED = 0x80,
        PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_NO_MODIFICATION = 0x200,
        PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_FILE_MODIFIED = 0x400,
        PRJ_NOTIFICATION_FILE_HANDLE_CLOSED_FILE_DELETED = 0x800,
        PRJ_NOTIFICATION_FILE_PRE_CONVERT_TO_FULL = 0x1000,
    }

    [Flags]
    public enum PRJ_CALLBACK_DATA_FLAGS : uint
    {
        /// <summary>
        /// When set in the callback data, the directory enumeration must start again from its first
        /// entry.
        /// </summary>
        PRJ_CB_DATA_FLAG_ENUM_RESTART_SCAN = 0x1,
    }

    /// <summary>
    /// PRJ_CALLBACK_DATA as ProjFS hands it to every callback (read with Marshal.PtrToStructure).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PRJ_CALLBACK_DATA
    {
        /// <summary>
        /// Size is the first field; the order of all the fields below must match the native struct
        /// for Marshal.PtrToStructure to read them.
        /// </summary>
        public uint Size;
        public PRJ_CALLBACK_DATA_FLAGS Flags;
        public PRJ_NAMESPACE_VIRTUALIZATION_CONTEXT NamespaceVirtualizationContext;
        public int CommandId;
        public Guid FileId;
        public Guid DataStreamId;
        /// <summary>
        /// PtrToStructure copies the two LPWStr fields into managed strings, so the native memory
        /// stays ProjFS's.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePathName;
        public IntPtr VersionInfo;
        public uint TriggeringProcessId;
        [MarshalAs(UnmanagedType.LPWStr)] public string TriggeringProcessImageFileName;
        public IntPtr InstanceContext;
    }

    /// <summary>
    /// The union of the notification parameters: the notification mask (post-create, renamed) or
    /// IsFileModified in its first byte (deleted on close).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PRJ_NOTIFICATION_PARAMETERS
    {
        /// <summary>
        /// Only four bytes of the union are mirrored. For a file deleted on close, read
        /// IsFileModified as (NotificationMask &amp; 0xFF) != 0.
        /// </summary>
        public uint NotificationMask;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PRJ_FILE_BASIC_INFO
    {
        /// <summary>
        /// A one-byte bool; sequential layout pads after it so that FileSize starts on an
        /// eight-byte boundary, as in the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool IsDirectory;
        public long FileSize;
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        /// <summary>
        /// Attribute bits combine; for example, a directory that is also a reparse point is 0x410.
        /// </summary>
        public FileFlagsAndAttributes FileAttributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PRJ_PLACEHOLDER_VERSION_INFO
    {
        /// <summary>
        /// Each ID is marshalled inline as a fixed block of 128 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] ProviderID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] ContentID;
    }

    /// <summary>
    /// A formatted class, so that passing it gives ProjFS the pointer it takes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class PRJ_PLACEHOLDER_INFO
    {
        public PRJ_FILE_BASIC_INFO FileBasicInfo;
        public uint EaBufferSize;
        public uint OffsetToFirstEa;
        public uint SecurityBufferSize;
        public uint OffsetToSecurityDescriptor;
        public uint StreamsInfoBufferSize;
        public uint OffsetToFirstStreamInfo;
        public PRJ_PLACEHOLDER_VERSION_INFO VersionInfo;
        /// <summary>
        /// The array is created at construction so the single trailing byte of the native struct is
        /// always there to marshal.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] public byte[] VariableData = new byte[1];
    }

    /// <summary>
    /// The bits of PRJ_NOTIFY_TYPES are those of the notifications they ask for.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PRJ_NOTIFICATION_MAPPING
    {
        public PRJ_NOTIFICATION NotificationBitMask;
        /// <summary>
        /// A pointer to a Unicode path, relative to the virtualization root, that the caller
        /// allocates.
        /// </summary>
        public IntPtr NotificationRoot;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct PRJ_STARTVIRTUALIZING_OPTIONS
    {
        public uint Flags;
        public uint PoolThreadCount;
        public uint ConcurrentThreadCount;
        /// <summary>
        /// Points to NotificationMappingsCount PRJ_NOTIFICATION_MAPPING entries laid out one after
        /// another in unmanaged memory.
        /// </summary>
        public IntPtr NotificationMappings;
        public uint NotificationMappingsCount;
    }

    // The callbacks take the PRJ_CALLBACK_DATA* and string arguments as pointers, which stay
    // ProjFS's to free.
    public delegate HRESULT PRJ_START_DIRECTORY_ENUMERATION_CB(IntPtr callbackData, ref Guid enumerationId);
    public delegate HRESULT PRJ_END_DIRECTORY_ENUMERATION_CB(IntPtr callbackData, ref Guid enumerationId);
    public delegate HRESULT PRJ_GET_DIRECTORY_ENUMERATION_CB(IntPtr callbackData, ref Guid enumerationId, IntPtr searchExpression, IntPtr dirEntryBufferHandle);
    public delegate HRESULT PRJ_GET_PLACEHOLDER_INFO_CB(IntPtr callbackData);
    public delegate HRESULT PRJ_GET_FILE_DATA_CB(IntPtr callbackData, ulong byteOffset, uint length);
    public delegate HRESULT PRJ_NOTIFICATION_CB(IntPtr callbackData, [MarshalAs(UnmanagedType.U1)] bool isDirectory, PRJ_NOTIFICATION notification,
        IntPtr destinationFileName, ref PRJ_NOTIFICATION_PARAMETERS operationParameters);

    [StructLayout(LayoutKind.Sequential)]
    public struct PRJ_CALLBACKS
    {
        public PRJ_START_DIRECTORY_ENUMERATION_CB StartDirectoryEnumerationCallback;
        public PRJ_END_DIRECTORY_ENUMERATION_CB EndDirectoryEnumerationCallback;
        public PRJ_GET_DIRECTORY_ENUMERATION_CB GetDirectoryEnumerationCallback;
        public PRJ_GET_PLACEHOLDER_INFO_CB GetPlaceholderInfoCallback;
        public PRJ_GET_FILE_DATA_CB GetFileDataCallback;
        /// <summary>
        /// The callbacks typed as IntPtr can be left as IntPtr.Zero to leave them unset.
        /// </summary>
        public IntPtr QueryFileNameCallback;
        public PRJ_NOTIFICATION_CB NotificationCallback;
        public IntPtr CancelCommandCallback;
    }
}
