using System;
using System.IO;
using user;

namespace GladCoreLib
{
    /// <summary>
    /// Cloud items by path, without a handle.
    /// </summary>
    public static class ClientFileSystem
    {
        public static WOSRESULT GetFileInfo(out CloudFileInfo info, string path)
        {
            WOSRESULT wr;
            CloudFileHandleMgr.FileReply r = CloudFileHandleMgr.Call("/api/file/info", new { Path = path }, out wr);
            info = wr.Success ? r.Info : null;
            return wr;
        }
    }

    /// <summary>
    /// The local file system, in the shapes the cloud calls use.
    /// </summary>
    public static class LocalOSFileSys
    {
        /// <summary>
        /// The items of a local folder whose names match filter (a wildcard; null for all).
        /// </summary>
        public static DirResult LocalListDir(string path, string filter)
        {
            DirResult dr = new DirResult();
            try
            {
                foreach (FileSystemInfo fsi in new DirectoryInfo(path).EnumerateFileSystemInfos(filter ?? "*"))
                {
                    FileInfo fi = fsi as FileInfo;
                    dr.Contents.Add(new FileNode
                    {
                        Key = fsi.Name,
                        IsFolder = fi == null,
                        Size = fi == null ? 0 : fi.Length,
                        LastModified = fsi.LastWriteTimeUtc,
                    });
                }
                dr.Success = true;
            }
            catch (Exception e)
            {
                GTrace.TraceException("[LocalOSFileSys][list]" + path, e);
                dr.Success = false;
                dr.Reason = e.Message;
            }
            return dr;
        }
    }
}
