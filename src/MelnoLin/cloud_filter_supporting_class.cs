namespace MelnoLin
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using ClientShell;
    using HRESULT = ClientShell.HRESULT;

    /// <summary>
    /// Bits may be combined with each other and are stored in the Modifier half of a hydration
    /// policy, so the enum stays 16 bits wide.
    /// </summary>
    [Flags]
    public enum CF_HYDRATION_POLICY_MODIFIER : ushort
    {
        CF_HYDRATION_POLICY_MODIFIER_NONE = 0x0000,
        CF_HYDRATION_POLICY_MODIFIER_VALIDATION_REQUIRED = 0x0001,
        CF_HYDRATION_POLICY_MODIFIER_STREAMING_ALLOWED = 0x0002,
        CF_HYDRATION_POLICY_MODIFIER_AUTO_DEHYDRATION_ALLOWED = 0x0004,
    }   // CF_HYDRATION_POLICY_MODIFIER

    /// <summary>
    /// Stored as a 16-bit value next to the modifier; changing the underlying type would shift
    /// every field after the policy in CF_SYNC_POLICIES.
    /// </summary>
    public enum CF_HYDRATION_POLICY_PRIMARY : ushort
    {
        CF_HYDRATION_POLICY_PARTIAL = 0,
        CF_HYDRATION_POLICY_PROGRESSIVE = 1,
        CF_HYDRATION_POLICY_FULL = 2,
        CF_HYDRATION_POLICY_ALWAYS_FULL = 3,
    }   // CF_HYDRATION_POLICY_PRIMARY

    [Flags]
    public enum CF_INSYNC_POLICY : uint
    {
        CF_INSYNC_POLICY_NONE = 0x00000000u,
        CF_INSYNC_POLICY_TRACK_FILE_CREATION_TIME = 0x00000001u,
        CF_INSYNC_POLICY_TRACK_FILE_READONLY_ATTRIBUTE = 0x00000002u,
        CF_INSYNC_POLICY_TRACK_FILE_HIDDEN_ATTRIBUTE = 0x00000004u,
        CF_INSYNC_POLICY_TRACK_FILE_SYSTEM_ATTRIBUTE = 0x00000008u,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_CREATION_TIME = 0x00000010u,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_READONLY_ATTRIBUTE = 0x00000020u,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_HIDDEN_ATTRIBUTE = 0x00000040u,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_SYSTEM_ATTRIBUTE = 0x00000080u,
        CF_INSYNC_POLICY_TRACK_FILE_LAST_WRITE_TIME = 0x00000100u,
        CF_INSYNC_POLICY_TRACK_DIRECTORY_LAST_WRITE_TIME = 0x00000200u,
        /// <summary>
        /// Union of the file bits: 0x0000010F covers the four low file bits plus last-write time,
        /// and the remaining set bits are inside 0x00FF0000.
        /// </summary>
        CF_INSYNC_POLICY_TRACK_FILE_ALL = 0x0055550fu,
        /// <summary>
        /// Union of the directory bits: 0x000002F0 covers the four directory bits plus last-write
        /// time, and the rest are the other alternating bits of 0x00FF0000.
        /// </summary>
        CF_INSYNC_POLICY_TRACK_DIRECTORY_ALL = 0x00aaaaf0u,
        /// <summary>
        /// Equals TRACK_FILE_ALL | TRACK_DIRECTORY_ALL, 0x0055550F | 0x00AAAAF0 = 0x00FFFFFF, so
        /// the two unions do not overlap.
        /// </summary>
        CF_INSYNC_POLICY_TRACK_ALL = 0xffffffu,
        /// <summary>
        /// Top bit, outside TRACK_ALL, so it can be combined with any tracking set without
        /// clashing.
        /// </summary>
        CF_INSYNC_POLICY_PRESERVE_INSYNC_FOR_SYNC_ENGINE = 0x80000000u,
    }

    /// <summary>
    /// Only values 0 and 1 are states a placeholder can hold; 2 to 4 describe lookup outcomes
    /// rather than a state to set.
    /// </summary>
    public enum CF_IN_SYNC_STATE
    {
        CF_IN_SYNC_STATE_NOT_IN_SYNC = 0,
        CF_IN_SYNC_STATE_IN_SYNC = 1,
        CF_IN_SYNC_STATE_UNKNOWN = 2,
        CF_IN_SYNC_STATE_NOT_CLOUDFILE = 3,
        CF_IN_SYNC_STATE_NOT_FOUND = 4,
    }   // CF_IN_SYNC_STATE

    public struct CF_OPENCOMPLETION
    {
        public CF_CALLBACK_OPEN_COMPLETION_FLAGS Flags;
    }   // CF_OPENCOMPLETION

    [Flags]
    public enum CF_OPEN_FILE_FLAGS
    {
        CF_OPEN_FILE_FLAG_NONE = 0x00000000,
        CF_OPEN_FILE_FLAG_EXCLUSIVE = 0x00000001,
        CF_OPEN_FILE_FLAG_WRITE_ACCESS = 0x00000002,
        CF_OPEN_FILE_FLAG_DELETE_ACCESS = 0x00000004,
        CF_OPEN_FILE_FLAG_FOREGROUND = 0x00000008,
    }   // CF_OPEN_FILE_FLAGS

    [Flags]
    public enum CF_OPERATION_ACK_DATA_FLAGS
    {
        CF_OPERATION_ACK_DATA_FLAG_NONE = 0x00000000,
    }   // CF_OPERATION_ACK_DATA_FLAGS

    [Flags]
    public enum CF_OPERATION_ACK_DEHYDRATE_FLAGS
    {
        CF_OPERATION_ACK_DEHYDRATE_FLAG_NONE = 0x00000000,
    }   // CF_OPERATION_ACK_DEHYDRATE_FLAGS

    [Flags]
    public enum CF_OPERATION_ACK_DELETE_FLAGS
    {
        CF_OPERATION_ACK_DELETE_FLAG_NONE = 0x00000000,
    }   // CF_OPERATION_ACK_DELETE_FLAGS

    [Flags]
    public enum CF_OPERATION_ACK_RENAME_FLAGS
    {
        CF_OPERATION_ACK_RENAME_FLAG_NONE = 0x00000000,
    }   // CF_OPERATION_ACK_RENAME_FLAGS

    /// <summary>
    /// Field order and widths must match the native operation info exactly, because the struct is
    /// passed by pointer; StructSize has to be set by the caller before use.
    /// </summary>
    public struct CF_OPERATION_INFO
    {
        public uint StructSize;                     // The size in bytes of this structure.
        public CF_OPERATION_TYPE Type;
        public CF_CONNECTION_KEY ConnectionKey;
        public CF_TRANSFER_KEY TransferKey;
        public IntPtr CorrelationVector;
        public IntPtr SyncStatus;
        public CF_REQUEST_KEY RequestKey;
    }   // CF_OPERATION_INFO

    [Flags]
    public enum CF_OPERATION_RESTART_HYDRATION_FLAGS
    {
        CF_OPERATION_RESTART_HYDRATION_FLAG_NONE = 0x00000000,
        CF_OPERATION_RESTART_HYDRATION_FLAG_MARK_IN_SYNC = 0x00000001,
    }   // CF_OPERATION_RESTART_HYDRATION_FLAGS

    [Flags]
    public enum CF_OPERATION_RETRIEVE_DATA_FLAGS
    {
        CF_OPERATION_RETRIEVE_DATA_FLAG_NONE = 0x00000000,
    }   // CF_OPERATION_RETRIEVE_DATA_FLAGS

    [Flags]
    public enum CF_OPERATION_TRANSFER_DATA_FLAGS
    {
        CF_OPERATION_TRANSFER_DATA_FLAG_NONE = 0x00000000,
    }   // CF_OPERATION_TRANSFER_DATA_FLAGS

    [Flags]
    public enum CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS
    {
        CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_NONE = 0x00000000,
        CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_STOP_ON_ERROR = 0x00000001,
        CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x00000002,
    }   // CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS

    /// <summary>
    /// Each CF_PARA_* struct is one arm of a single parameter union, so all begin with ParamSize
    /// then Flags and must keep this field order.
    /// </summary>
    public struct CF_PARA_ACKDATA
    {
        public uint ParamSize;
        public CF_OPERATION_ACK_DATA_FLAGS Flags;
        public int CompletionStatus;
        public ulong Offset;
        public ulong Length;
    }   // CF_PARA_ACKDATA

    public struct CF_PARA_ACKDEHYDRATE
    {
        public uint ParamSize;
        public CF_OPERATION_ACK_DEHYDRATE_FLAGS Flags;
        public int CompletionStatus;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
    }   // CF_PARA_ACKDEHYDRATE

    public struct CF_PARA_ACKDELETE
    {
        public uint ParamSize;
        public CF_OPERATION_ACK_DELETE_FLAGS Flags;
        public int CompletionStatus;
        /// <summary>
        /// The padding fields carry no data; they make this arm as large as the other parameter
        /// arms so the union size stays the same.
        /// </summary>
        public ulong padding1;
        public IntPtr padding2;
        public uint padding3;
        public uint padding4;
    }   // CF_PARA_ACKDELETE

    public struct CF_PARA_ACKRENAME
    {
        public uint ParamSize;
        public CF_OPERATION_ACK_RENAME_FLAGS Flags;
        public int CompletionStatus;
        /// <summary>
        /// Padding only, sized to line this arm up with the larger parameter arms; its values are
        /// not read.
        /// </summary>
        public int padding1;
        public IntPtr padding2;
        public ulong padding3;
        public uint padding4;
    }   // CF_PARA_ACKRENAME

    public struct CF_PARA_RESTARTHYDRATION
    {
        public uint ParamSize;
        public CF_OPERATION_RESTART_HYDRATION_FLAGS Flags;
        public IntPtr FsMetadata;
        public IntPtr FileIdentity;
        public uint FileIdentityLength;
    }   // CF_PARA_RESTARTHYDRATION

    public struct CF_PARA_RETRIEVEDATA
    {
        public uint ParamSize;
        public CF_OPERATION_RETRIEVE_DATA_FLAGS Flags;
        public IntPtr Buffer;
        public ulong Offset;
        public ulong Length;
        public ulong ReturnedLength;
    }   // CF_PARA_RETRIEVEDATA

    public struct CF_PARA_TRANSFERDATA
    {
        public uint ParamSize;
        private readonly uint pad;   // the native union starts at byte 8
        public CF_OPERATION_TRANSFER_DATA_FLAGS Flags;
        public int CompletionStatus;
        /// <summary>
        /// Holds a native buffer address as a 64-bit integer, which assumes a 64-bit process.
        /// </summary>
        public long Buffer;
        public ulong Offset;
        public ulong Length;
    }   // CF_PARA_TRANSFERDATA

    public struct CF_PARA_TRANSFERPLACEHOLDERS
    {
        public uint ParamSize;
        private readonly uint pad;   // the native union starts at byte 8
        public CF_OPERATION_TRANSFER_PLACEHOLDERS_FLAGS Flags;
        public int CompletionStatus;
        /// <summary>
        /// Total count of placeholders, which can differ from PlaceholderCount, the number of
        /// entries in the array passed in this call.
        /// </summary>
        public ulong PlaceholderTotalCount;
        public IntPtr PlaceholderArray;
        public uint PlaceholderCount;
        public uint EntriesProcessed;
    }   // CF_PARA_TRANSFERPLACEHOLDERS

    public enum CF_PIN_STATE
    {
        CF_PIN_STATE_UNSPECIFIED = 0,
        CF_PIN_STATE_PINNED = 1,
        CF_PIN_STATE_UNPINNED = 2,
        CF_PIN_STATE_EXCLUDED = 3,
        CF_PIN_STATE_INHERIT = 4,
    }   // CF_PIN_STATE

    /// <summary>
    /// Marshalled by value, so FileIdentity must be exactly 2048 bytes when sent; only the first
    /// FileIdentityLength bytes are meaningful.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CF_PLACEHOLDER_BASIC_INFO
    {
        public CF_PIN_STATE PinState;      // Requested pin state of the file
        public CF_IN_SYNC_STATE InSyncState;   // Current file in sync state of the file
        public long FileId;                // File Id of the file (see ntifs.h).
        public long SyncRootFileId;        // Reserved for internal use only. A cloud file provider should never write to this field.
        public uint FileIdentityLength;    // The provider supplied file identity blob length
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048)]
        public byte[] FileIdentity;        // File identity provided at the time the placeholder was created
    }   // CF_PLACEHOLDER_BASIC_INFO

    [Flags]
    public enum CF_PLACEHOLDER_CREATE_FLAGS
    {
        CF_PLACEHOLDER_CREATE_FLAG_NONE = 0x00000000,   // No Options
        CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x00000001, // Specify this flag to disable on demand file hydration when
                                                                              // accessing any part of the file (i.e. OPEN/READ/WRITE/MMAP).
        CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 0x00000002,      // Specify to mark the placeholder created in-sync
        /// <summary>
        /// Without this flag, creation over an existing name fails instead of replacing it.
        /// </summary>
        CF_PLACEHOLDER_CREATE_FLAG_SUPERSEDE = 0x00000004,  // Specify to supersede an existing file, directory, or
                                                            // placeholder.
    }   // CF_PLACEHOLDER_CREATE_FLAGS

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CF_PLACEHOLDER_CREATE_INFO
    {
        public /* LPCWSTR */ IntPtr RelativeFileName;  // A pointer to the relative filename.
        public CF_FS_METADATA FsMetadata;                    // The fs metadata of the placeholder.
        public /* LPCVOID */ IntPtr FileIdentity;              // A pointer to a provider defined identity blob.
        public uint FileIdentityLength;                 // The length in bytes of the provider defined identity blob.
        public CF_PLACEHOLDER_CREATE_FLAGS Flags;                        // One or more valid CF_PLACEHOLDER_CREATE_FLAGS values to further control placeholder creation.
        /// <summary>
        /// Output only: filled per entry by CfCreatePlaceholders, so one failed entry does not mean
        /// the whole batch failed.
        /// </summary>
        public HRESULT Result;                               // [Out] A HRESULT for the result of CfCreatePlaceholders()
        public long CreateUsn;                          // [Out] upon the successful creation of the placeholder, Contains USN assigned by the file system to the placeholder entry to be created
    }   // CF_PLACEHOLDER_CREATE_INFO

    public enum CF_PLACEHOLDER_INFO_CLASS
    {
        CF_PLACEHOLDER_INFO_BASIC = 0,
        CF_PLACEHOLDER_INFO_STANDARD = 1,
    }   // CF_PLACEHOLDER_INFO_CLASS

    /// <summary>
    /// Bit values combine; INVALID sets every bit, so test for it with equality before testing
    /// single flags.
    /// </summary>
    [Flags]
    public enum CF_PLACEHOLDER_STATE : uint
    {
        CF_PLACEHOLDER_STATE_NO_STATES = 0x00000000,
        CF_PLACEHOLDER_STATE_PLACEHOLDER = 0x00000001,      // The placeholder is a cloud file.
        CF_PLACEHOLDER_STATE_SYNC_ROOT = 0x00000002,        // The placeholder is a registered sync root.
        CF_PLACEHOLDER_STATE_ESSENTIAL_PROP_PRESENT = 0x00000004,   // To be used by cloud file providers for any needed purpose.
        CF_PLACEHOLDER_STATE_IN_SYNC = 0x00000008,          // The placeholder contents are in-sync of the cloud file.
        CF_PLACEHOLDER_STATE_PARTIAL = 0x00000010,          // Only a portion of the placeholder content is available.
        CF_PLACEHOLDER_STATE_PARTIALLY_ON_DISK = 0x00000020,        // A portion of the file or directory is persisted on the local disk.
        CF_PLACEHOLDER_STATE_NOT_DISK = 0x01000000,
        CF_PLACEHOLDER_STATE_NOT_EXISTS = 0x02000000,       // The placeholder does not exist.
        CF_PLACEHOLDER_STATE_DIRECTORY = 0x04000000,
        CF_PLACEHOLDER_STATE_INVALID = 0xffffffff,
    }   // CF_PLACEHOLDER_STATE

    public struct CF_POPULATION_POLICY
    {
        public CF_POPULATION_POLICY_PRIMARY Primary;
        public CF_POPULATION_POLICY_MODIFIER Modifier;
    }   // CF_POPULATION_POLICY

    [Flags]
    public enum CF_POPULATION_POLICY_MODIFIER : ushort
    {
        CF_POPULATION_POLICY_MODIFIER_NONE = 0x0000,
    }   // CF_POPULATION_POLICY_MODIFIER

    /// <summary>
    /// Value 1 is left undefined here, so numbering follows the native values rather than counting
    /// up.
    /// </summary>
    public enum CF_POPULATION_POLICY_PRIMARY : ushort
    {
        CF_POPULATION_POLICY_PARTIAL = 0,
        CF_POPULATION_POLICY_FULL = 2,
        CF_POPULATION_POLICY_ALWAYS_FULL = 3,
    }   // CF_POPULATION_POLICY_PRIMARY

    /// <summary>
    /// The strings are marshalled as native wide-string pointers; a null pointer becomes a null
    /// string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_PROCESS_INFO
    {
        public uint StructSize;     // The size in bytes of this structure.

        public uint ProcessId;     // The process id of the process owning the connection making a network access request.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ImagePath;     // The image filename path of the process owning the connection making a network access request.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string PackageName;   // Package name of the process owning the connection making a network access request.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ApplicationId; // Application Id of the process owning the connection making a network access request.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string CommandLine;   // Command line of the process owning the connection making the network access request.
        public uint SessionId;     // Session id of the process owning the connection making the network access request.
    }   // CF_PROCESS_INFO

    [Flags]
    public enum CF_REGISTER_FLAGS
    {
        CF_REGISTER_FLAG_NONE = 0x00000000,                     // No Options
        CF_REGISTER_FLAG_UPDATE = 0x00000001,                     // Specified if the registration already exists and update is intended
        CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT = 0x00000002, // Specified if CF_CREATE_PLACEHOLDER_FLAG_DISABLE_ON_DEMAND_POPULATION should
                                                                            // be set on all placeholders within the root. This means that none of the placeholders can
                                                                            // be opened & switch to full state without explicit hydration requests sent via CfHydratePlaceholder
        CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT = 0x00000004,     // Specified if CF_CREATE_PLACEHOLDER_FLAG_MARK_IN_SYNC should
                                                                // be set on all placeholders within the root.
    }   // CF_REGISTER_FLAGS

    /// <summary>
    /// Opaque handle kept only to be passed back to the native API; the private field keeps callers
    /// from editing it.
    /// </summary>
    public struct CF_REQUEST_KEY
    {
        private readonly long Internal;
    }   // CF_REQUEST_KEY

    [Flags]
    public enum CF_SET_IN_SYNC_FLAGS
    {
        CF_SET_IN_SYNC_FLAG_NONE = 0x00000000,
    }   // CF_SET_IN_SYNC_FLAGS

    /// <summary>
    /// StructSize must be set to the marshalled size of this struct before registering, or the call
    /// will reject it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CF_SYNC_POLICIES
    {
        public uint StructSize;    // The size in bytes of this structure.
        public CF_HYDRATION_POLICY Hydration;     // Policy for how files are hydrated
        public CF_POPULATION_POLICY Population;    // Policy for how files are populated
        public CF_INSYNC_POLICY InSync;
        public CF_HARDLINK_POLICY HardLink;      // Policy for if NTFS hardlinks are allowed
    }   // CF_SYNC_POLICIES

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CF_SYNC_REGISTRATION
    {
        /// <summary>
        /// Also written back on return, so read it after the call to learn the size the operating
        /// system supports.
        /// </summary>
        public uint StructSize;                 // Size of the structure - used for extensibility, callers must set correctly upon the CfRegisterSyncRoot, receives back the structure size supported by the operating system.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ProviderName;               // The display name for the sync provider, the CfExecute CF_CHANGE_DISPLAY_NAME operation can be used to change the name after registration.
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ProviderVersion;            // The provider's version of the sync provider.
        public /* LPCVOID */ IntPtr SyncRootIdentity;               // The provider defined identity blob which uniquely identifies the sync root. This is typically account information.
        public uint SyncRootIdentityLength;     // The size in bytes of the provider defined sync root identity blob.
        public /* LPCVOID */ IntPtr FileIdentity;                   // An optional provider defined identity blob.
        public uint FileIdentityLength;         // The size in bytes of the provider defined identity blob.
        public Guid ProviderId;                // The GUID which identifies the sync provider.
    }   // CF_SYNC_REGISTRATION

    /// <summary>
    /// Opaque transfer handle; it must be passed back unchanged in the operation info of the
    /// matching callback.
    /// </summary>
    public struct CF_TRANSFER_KEY
    {
        private readonly long Internal;
    }   // CF_TRANSFER_KEY

    /// <summary>
    /// Bit flags that may be combined, unlike RAW_CF_UPDATE_FLAGS whose values are sequential and
    /// cannot be OR-ed.
    /// </summary>
    [Flags]
    public enum CF_UPDATE_FLAGS : uint
    {
        CF_UPDATE_FLAG_NONE = 0x00000000u,
        CF_UPDATE_FLAG_VERIFY_IN_SYNC = 0x00000001u,
        CF_UPDATE_FLAG_MARK_IN_SYNC = 0x00000002u,
        CF_UPDATE_FLAG_DEHYDRATE = 0x00000004u,
        CF_UPDATE_FLAG_ENABLE_ON_DEMAND_POPULATION = 0x00000008u,
        CF_UPDATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x00000010u,
        CF_UPDATE_FLAG_REMOVE_FILE_IDENTITY = 0x00000020u,
        CF_UPDATE_FLAG_CLEAR_IN_SYNC = 0x00000040u,
        CF_UPDATE_FLAG_REMOVE_PROPERTY = 0x00000080u,
        CF_UPDATE_FLAG_PASSTHROUGH_FS_METADATA = 0x00000100u,
    }   // CF_UPDATE_FLAGS

    /// <summary>
    /// Values start at 1; zero is not a valid disposition.
    /// </summary>
    public enum ECreationDisposition : uint
    {
        New = 1,        // CREATE_NEW
        CreateAlways = 2,        // CREATE_ALWAYS
        OpenExisting = 3,        // OPEN_EXISTING
        OpenAlways = 4,        // OPEN_ALWAYS
        TruncateExisting = 5,

    }
    /// <summary>
    /// Generic rights live in the top four bits, while the specific rights are low bits that can be
    /// mixed with them.
    /// </summary>
    [Flags]
    public enum EFileAccess : uint
    {
        //
        // Generic Section
        //

        GenericRead = 0x80000000,
        GenericWrite = 0x40000000,
        GenericExecute = 0x20000000,
        GenericAll = 0x10000000,

        WriteAttr = 0x0100,
        ListDir = 0x0001,
        AddFile = 0x0002,
    }

    [Flags]
    public enum EFileShare : uint
    {
        /// <summary>
        /// Prevents other processes from opening a file or device if they request delete, read, or write access.
        /// </summary>
        None = 0x00000000,
        /// <summary>
        /// Enables subsequent open operations on a file or device to request read access. 
        /// Otherwise, other processes cannot open the file or device if they request read access. 
        /// If this flag is not specified, but the file or device has been opened for read access, the function fails.
        /// </summary>
        Read = 0x00000001,
        /// <summary>
        /// Enables subsequent open operations on a file or device to request write access. 
        /// Otherwise, other processes cannot open the file or device if they request write access. 
        /// If this flag is not specified, but the file or device has been opened for write access or has a file mapping with write access, the function fails.
        /// </summary>
        Write = 0x00000002,
        /// <summary>
        /// Enables subsequent open operations on a file or device to request delete access. 
        /// Otherwise, other processes cannot open the file or device if they request delete access.
        /// If this flag is not specified, but the file or device has been opened for delete access, the function fails.
        /// </summary>
        Delete = 0x00000004
    }

    /// <summary>
    /// Layout must match the native attribute-tag info: a 32-bit attribute mask followed by the
    /// reparse tag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FILE_ATTRIBUTE_TAG_INFO
    {
        public ClientShell.FileFlagsAndAttributes FileAttributes;
        public uint ReparseTag;
    }
}
