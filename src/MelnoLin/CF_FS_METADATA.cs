namespace MelnoLin
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// FILE_BASIC_INFO: FILETIME values (100 ns ticks since 1601, UTC) and the Win32 attributes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CF_FILE_BASIC_INFO
    {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CF_FS_METADATA
    {
        public CF_FILE_BASIC_INFO BasicInfo;
        public long FileSize;
    }

    /// <summary>
    /// Two 16-bit halves, as the native policy.
    /// </summary>
    public struct CF_HYDRATION_POLICY
    {
        public CF_HYDRATION_POLICY_PRIMARY Primary;
        public CF_HYDRATION_POLICY_MODIFIER Modifier;
    }

    public enum CF_HARDLINK_POLICY
    {
        CF_HARDLINK_POLICY_NONE = 0,
    }
}
