namespace MelnoLin
{
    using System;

    // Operation kinds of CfExecute and the flags of the connect, convert and create calls,
    // 32-bit as in cfapi.h.

    public enum CF_OPERATION_TYPE
    {
        CF_OPERATION_TYPE_TRANSFER_DATA = 0,
        CF_OPERATION_TYPE_TRANSFER_PLACEHOLDERS = 4,
    }

    [Flags]
    public enum CF_CONNECT_FLAGS
    {
        CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO = 0x00000002,
        CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 0x00000004,
    }

    [Flags]
    public enum CF_CONVERT_FLAGS
    {
        CF_CONVERT_FLAG_NONE = 0x00000000,
        CF_CONVERT_FLAG_MARK_IN_SYNC = 0x00000001,
        CF_CONVERT_FLAG_DEHYDRATE = 0x00000002,
    }

    [Flags]
    public enum CF_CREATE_FLAGS
    {
        CF_CREATE_FLAG_NONE = 0x00000000,
    }
}
