namespace MelnoLin
{
    using System;

    /// <summary>
    /// The dwFlagsAndAttributes of CreateFile.
    /// </summary>
    [Flags]
    public enum EFileAttributes : uint
    {
        Normal = 0x00000080,
        BackupSemantics = 0x02000000,
    }
}
