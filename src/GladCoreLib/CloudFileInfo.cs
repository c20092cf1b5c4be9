using System;

namespace GladCoreLib
{
    /// <summary>
    /// One cloud file or folder as the cloud describes it (the reply field names are these).
    /// </summary>
    public class CloudFileInfo
    {
        public string RecordName { get; set; }
        public bool IsFolder { get; set; }
        public ulong Size { get; set; }
        /// <summary>
        /// Win32 attributes: FILE_ATTRIBUTE_DIRECTORY (0x10) or FILE_ATTRIBUTE_NORMAL (0x80).
        /// </summary>
        public uint dwFileAttributes { get; set; }
        /// <summary>
        /// UTC.
        /// </summary>
        public DateTime LastModifyTime { get; set; }
        /// <summary>
        /// Not 0 while an open handle has the item marked for delete.
        /// </summary>
        public int Deleting { get; set; }
    }
}
