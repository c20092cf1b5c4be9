using System;
using System.Collections.Generic;
using user;

namespace GladCoreLib
{
    /// <summary>
    /// An open handle on a cloud file or folder. The cloud keeps the item's open state (the
    /// pending delete, the data written) with the handle until it is closed.
    /// </summary>
    public class CloudFileHandle
    {
        public string Id { get; private set; }
        /// <summary>
        /// The item's cloud path, as the cloud spells it ("/Documents/a.txt"); a rename moves it.
        /// </summary>
        public string Path { get; internal set; }
        /// <summary>
        /// The item as it was when opened.
        /// </summary>
        public CloudFileInfo Info { get; private set; }

        internal CloudFileHandle(string id, string path, CloudFileInfo info)
        {
            Id = id;
            Path = path;
            Info = info;
        }
    }

    /// <summary>
    /// Cloud file calls of the signed-in session (NamespaceAPIBase). A missing item gives
    /// WOSRESULT.WR_NOT_FOUND; any other failure 0xDEAD0001 with the cloud's reason.
    /// </summary>
    public static class CloudFileHandleMgr
    {
        internal class FileReply : Result
        {
            public string Handle { get; set; }
            public string Path { get; set; }
            public CloudFileInfo Info { get; set; }
            public List<CloudFileInfo> Items { get; set; }
            public byte[] Data { get; set; }
            public int Written { get; set; }
        }

        internal static FileReply Call(string api, object body, out WOSRESULT wr)
        {
            FileReply r = NamespaceAPIBase.Call<FileReply>(api, body);
            if (r.Success)
                wr = new WOSRESULT(0);
            else if (r.Reason == "NotFound")
                wr = WOSRESULT.WR_NOT_FOUND;
            else
                wr = new WOSRESULT(0xDEAD0001, r.Reason);
            if (!wr.Success)
                GTrace.TraceE("[CloudFile]" + api + ":" + r.Reason);
            return r;
        }

        public static WOSRESULT OpenExistingFile(out object h, string path, bool readOnly, string processName)
        {
            return Open(out h, "/api/file/open", new { Path = path, ReadOnly = readOnly, Process = processName });
        }

        public static WOSRESULT CreateNew(out object h, string path, bool isDir, string processName)
        {
            return Open(out h, "/api/file/create", new { Path = path, IsDir = isDir, Process = processName });
        }

        private static WOSRESULT Open(out object h, string api, object body)
        {
            h = null;
            WOSRESULT wr;
            FileReply r = Call(api, body, out wr);
            if (wr.Success)
                h = new CloudFileHandle(r.Handle, r.Path, r.Info);
            return wr;
        }

        /// <summary>
        /// Reads up to length bytes at offset; fewer at the end of the file.
        /// </summary>
        public static WOSRESULT ReadFile(out byte[] data, CloudFileHandle h, long offset, int length)
        {
            WOSRESULT wr;
            FileReply r = Call("/api/file/read", new { Handle = h.Id, Offset = offset, Length = length }, out wr);
            data = wr.Success ? (r.Data ?? new byte[0]) : null;
            return wr;
        }

        /// <summary>
        /// Writes data at offset, over what is there and past the end.
        /// </summary>
        public static WOSRESULT WriteFile(out int written, CloudFileHandle h, long offset, byte[] data)
        {
            WOSRESULT wr;
            FileReply r = Call("/api/file/write", new { Handle = h.Id, Offset = offset, Data = data }, out wr);
            written = r.Written;
            return wr;
        }

        /// <summary>
        /// Moves the item to dst (in a folder that exists); an item at dst is replaced only when
        /// replace is set.
        /// </summary>
        public static WOSRESULT Rename(CloudFileHandle h, string dst, bool replace)
        {
            WOSRESULT wr;
            FileReply r = Call("/api/file/rename", new { Handle = h.Id, Path = dst, Replace = replace }, out wr);
            if (wr.Success)
                h.Path = r.Path;
            return wr;
        }

        /// <summary>
        /// With delete set, the cloud deletes the item when this handle is closed.
        /// </summary>
        public static WOSRESULT SetPendingDelete(CloudFileHandle h, bool delete)
        {
            WOSRESULT wr;
            Call("/api/file/delete", new { Handle = h.Id, Delete = delete }, out wr);
            return wr;
        }

        /// <summary>
        /// The folder's items; they also replace the folder's entries in FileSysDB.
        /// </summary>
        public static WOSRESULT ListDir(out List<CloudFileInfo> content, CloudFileHandle h)
        {
            WOSRESULT wr;
            FileReply r = Call("/api/file/list", new { Handle = h.Id }, out wr);
            content = wr.Success ? (r.Items ?? new List<CloudFileInfo>()) : null;
            if (wr.Success)
                FileSysDB.SetFolderContent(h.Path, content);
            return wr;
        }

        public static void CloseFileHandle(CloudFileHandle h)
        {
            WOSRESULT wr;
            Call("/api/file/close", new { Handle = h.Id }, out wr);
        }
    }
}
