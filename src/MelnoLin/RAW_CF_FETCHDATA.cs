using System;

namespace MelnoLin
{
    /// <summary>
    /// Each RAW_CF_* struct is one arm of the native callback parameter union, so field order and
    /// widths must not change.
    /// </summary>
    public struct RAW_CF_DEHYDRATECOMPLETION
    {
        public CF_CALLBACK_DEHYDRATE_COMPLETION_FLAGS Flags;
        public CF_CALLBACK_DEHYDRATION_REASON         Reason;
    }   // RAW_CF_DEHYDRATECOMPLETION

    public struct RAW_CF_DELETE
    {
        public CF_CALLBACK_DELETE_FLAGS Flags;
    }   // RAW_CF_DELETE

    public struct RAW_CF_DELETECOMPLETION
    {
        public CF_CALLBACK_DELETE_COMPLETION_FLAGS Flags;
    }   // RAW_CF_DELETECOMPLETION

    public struct RAW_CF_FETCHDATA
    {
        public CF_CALLBACK_FETCH_DATA_FLAGS Flags;
        /// <summary>
        /// The required range must be supplied for the fetch to finish; the optional range may be
        /// supplied as well and is never needed.
        /// </summary>
        public UInt64 RequiredFileOffset;
        public UInt64 RequiredLength;
        public UInt64 OptionalFileOffset;
        public UInt64 OptionalLength;
        /// <summary>
        /// A FILETIME value, counting 100-nanosecond ticks since 1601 in UTC.
        /// </summary>
        public UInt64 LastDehydrationTime;     // Time in UTC to indicate when the file is last dehydrated. If FILETIME 0 will be returned, that means the file has never been dehydrated.
        public CF_CALLBACK_DEHYDRATION_REASON LastDehydrationReason;    // Reason for the last dehydration.
    }   // RAW_CF_FETCHDATA

    public struct RAW_CF_FETCHPLACEHOLDERS
    {
        public CF_CALLBACK_FETCH_PLACEHOLDERS_FLAGS Flags;
        /// <summary>
        /// Native wide-string pointer to the search pattern; it is only valid while the callback
        /// runs.
        /// </summary>
        public IntPtr Pattern;
    }   // RAW_CF_FETCHPLACEHOLDERS

    public struct RAW_CF_FS_METADATA
    {
        public CF_FILE_BASIC_INFO BasicInfo;
        public UInt64 FileSize;
    }   // RAW_CF_FS_METADATA

    /// <summary>
    /// Same layout as CF_PLACEHOLDER_CREATE_INFO, but with plain integer fields, so Result holds
    /// the raw HRESULT and CreateUsn is 64 bits wide.
    /// </summary>
    public struct RAW_CF_PLACEHOLDER_CREATE_INFO
    {
        public IntPtr RelativeFileName;  // A pointer to the relative filename.
        public RAW_CF_FS_METADATA FsMetadata;                    // The fs metadata of the placeholder.
        public IntPtr FileIdentity;              // A pointer to a provider defined identity blob.
        public UInt32 FileIdentityLength;                 // The length in bytes of the provider defined identity blob.
        public CF_PLACEHOLDER_CREATE_FLAGS Flags;                        // One or more valid CF_PLACEHOLDER_CREATE_FLAGS values to further control placeholder creation.
        public Int32 Result;                               // [Out] A HRESULT for the result of CfCreatePlaceholders()
        public Int64 CreateUsn;                           // [Out] upon the successful creation of the placeholder, Contains USN assigned by the file system to the placeholder entry to be created
    }   // RAW_CF_PLACEHOLDER_CREATE_INFO

    public struct RAW_CF_RENAME
    {
        public CF_CALLBACK_RENAME_FLAGS Flags;
        /// <summary>
        /// Native string pointer that belongs to the callback; copy it out before the callback
        /// returns.
        /// </summary>
        public IntPtr TargetPath;        // The path of the new destination location. CfExecute will prepend the sync root to this path.
    }   // RAW_CF_RENAME

    public struct RAW_CF_RENAMECOMPLETION
    {
        public CF_CALLBACK_RENAME_COMPLETION_FLAGS Flags;
        public IntPtr SourcePath;        // The path of the old destination location. CfExecute will prepend the sync root to this path.
    }   // RAW_CF_RENAMECOMPLETION

    public enum RAW_CF_SYNC_PROVIDER_STATUS
    {
        CF_PROVIDER_STATUS_DISCONNECTED = 0,         // Provider is disconnected from the sync root.
        CF_PROVIDER_STATUS_IDLE = 1,         // Provider is idle with no sync activity.
        CF_PROVIDER_STATUS_POPULATE_NAMESPACE = 2,         // Provider is populating sync root namespace.
        CF_PROVIDER_STATUS_POPULATE_METADATA = 3,         // Provider is populating or updating file/directory metadata within existing namespace.
        CF_PROVIDER_STATUS_POPULATE_CONTENT = 4,         // Provider is populating contents of a file or directory within the existing namespace.
        CF_PROVIDER_STATUS_SYNC_INCREMENTAL = 5,         // Provider is performing an incremental sync.
        CF_PROVIDER_STATUS_SYNC_FULL = 6,         // Provider is performing a full sync.
        CF_PROVIDER_STATUS_CONNECTIVITY_LOST = 7,         // Provider has lost network connectivity or service is unavailable.
        CF_PROVIDER_STATUS_CLEAR_FLAGS = 8,         // Provider is clearing out state flags.
        CF_PROVIDER_STATUS_TERMINATED = 9,         // Provider has disconnected from the sync root permanently and will not attempt to reestablish a connection.
        CF_PROVIDER_STATUS_ERROR = 10,        // An error has occurred and the provider will not be able to resolve the error on its own.
    }   // RAW_CF_SYNC_PROVIDER_STATUS

    /// <summary>
    /// Sequential values rather than bits: for example 3 is DEHYDRATE, not VERIFY_IN_SYNC |
    /// MARK_IN_SYNC, so do not OR them or mix them with CF_UPDATE_FLAGS.
    /// </summary>
    public enum RAW_CF_UPDATE_FLAGS
    {
        CF_UPDATE_FLAG_NONE = 0x00000000,            // No Options

        // Update flags for CF_FS_METADATA
        CF_UPDATE_FLAG_VERIFY_IN_SYNC = 0x00000001, // verify the metadata to see if the placeholder is out of sync with the cloud file.
        CF_UPDATE_FLAG_MARK_IN_SYNC = 0x00000002, // The existing placeholder in the partial state is marked in-sync when updated to the full state.
        CF_UPDATE_FLAG_DEHYDRATE = 0x00000003, // Indicates that the placeholder should be dehydrated if hydrated. Cloud File Provider must also mark the metadata to be out of sync.
        CF_UPDATE_FLAG_ENABLE_ON_DEMAND_POPULATION = 0x00000004, // Enables on-demand population overriding the current registration over a placeholder.
        CF_UPDATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x00000005, // Disables on-demand population overriding the current rehistration over a placeholder
        CF_UPDATE_FLAG_REMOVE_FILE_IDENTITY = 0x00000006, // Remove any previously persisted ETag or FileIdentity on a placeholder.
        CF_UPDATE_FLAG_CLEAR_IN_SYNC = 0x00000007, // The placeholder is no longer in sync and requires user intervention to restore sync.. Cloud File providers should consider this a terminal state and need directly explain to the end user what issue occurred and how to fix the state.
        CF_UPDATE_FLAG_REMOVE_PROPERTY = 0x00000008,
        CF_UPDATE_FLAG_PASSTHROUGH_FS_METADATA = 0x00000009,
        CF_UPDATE_FLAG_ALWAYS_FULL = 0x0000000A, // Indicates that the placeholders underneath this directory should always hydrate full. Cloud File Provider can use this flag to shutdown partial hydration inside this directory.
        CF_UPDATE_FLAG_ALLOW_PARTIAL = 0x0000000B,
    }   // RAW_CF_UPDATE_FLAGS

    /// <summary>
    /// The whole required range has to be validated before the callback is acknowledged.
    /// </summary>
    public struct RAW_CF_VALIDATEDATA
    {
        public CF_CALLBACK_VALIDATE_DATA_FLAGS Flags;
        public UInt64 RequiredFileOffset;
        public UInt64  RequiredLength;
    }   // RAW_CF_VALIDATEDATA
}
