namespace MelnoLin
{
    using System;

    // The callback kinds and the flag and reason enums of the callback parameters, 32-bit as in
    // cfapi.h. Only the values the code reads or sends are named.

    public enum CF_CALLBACK_TYPE : uint
    {
        CF_CALLBACK_TYPE_FETCH_DATA = 0,
        CF_CALLBACK_TYPE_FETCH_PLACEHOLDERS = 3,
        /// <summary>
        /// Ends a callback table.
        /// </summary>
        CF_CALLBACK_TYPE_NONE = 0xffffffff,
    }

    [Flags]
    public enum CF_CALLBACK_CANCEL_FLAGS { CF_CALLBACK_CANCEL_FLAG_NONE = 0 }

    [Flags]
    public enum CF_CALLBACK_CLOSE_COMPLETION_FLAGS { CF_CALLBACK_CLOSE_COMPLETION_FLAG_NONE = 0 }

    [Flags]
    public enum CF_CALLBACK_DEHYDRATE_COMPLETION_FLAGS { CF_CALLBACK_DEHYDRATE_COMPLETION_FLAG_NONE = 0 }

    [Flags]
    public enum CF_CALLBACK_DEHYDRATE_FLAGS { CF_CALLBACK_DEHYDRATE_FLAG_NONE = 0 }

    public enum CF_CALLBACK_DEHYDRATION_REASON { CF_CALLBACK_DEHYDRATION_REASON_NONE = 0 }

    [Flags]
    public enum CF_CALLBACK_DELETE_COMPLETION_FLAGS { CF_CALLBACK_DELETE_COMPLETION_FLAG_NONE = 0 }

    [Flags]
    public enum CF_CALLBACK_DELETE_FLAGS { CF_CALLBACK_DELETE_FLAG_NONE = 0 }

    [Flags]
    public enum CF_CALLBACK_FETCH_DATA_FLAGS { CF_CALLBACK_FETCH_DATA_FLAG_NONE = 0 }

    [Flags]
    public enum CF_CALLBACK_FETCH_PLACEHOLDERS_FLAGS { CF_CALLBACK_FETCH_PLACEHOLDERS_FLAG_NONE = 0 }

    [Flags]
    public enum CF_CALLBACK_OPEN_COMPLETION_FLAGS { CF_CALLBACK_OPEN_COMPLETION_FLAG_NONE = 0 }

    [Flags]
    public enum CF_CALLBACK_RENAME_COMPLETION_FLAGS { CF_CALLBACK_RENAME_COMPLETION_FLAG_NONE = 0 }

    [Flags]
    public enum CF_CALLBACK_RENAME_FLAGS { CF_CALLBACK_RENAME_FLAG_NONE = 0 }

    [Flags]
    public enum CF_CALLBACK_VALIDATE_DATA_FLAGS { CF_CALLBACK_VALIDATE_DATA_FLAG_NONE = 0 }
}
