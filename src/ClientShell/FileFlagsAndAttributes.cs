using System;

namespace ClientShell
{
    /// <summary>
    /// The Win32 FILE_ATTRIBUTE_* values.
    /// </summary>
    [Flags]
    public enum FileFlagsAndAttributes : uint
    {
        FILE_ATTRIBUTE_DIRECTORY = 0x10,
        FILE_ATTRIBUTE_REPARSE_POINT = 0x400,
        FILE_ATTRIBUTE_OFFLINE = 0x1000,
    }
}
