// Stand-in part: the cloud's file store and its change feed. Each user's files are real files and
// folders under <data folder>/files/<email>/; the handles the client opens on them, and the feed of
// the changes made through those handles, are kept in memory. Paths are "/" separated from the
// user's root "/".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    public partial class CloudServer
    {
        private class OpenItem
        {
            public string Id;
            public string Email;
            public string Token;
            public string Path;
            public bool PendingDelete;
            public bool Written;
            public long End;
        }

        private class FeedChange
        {
            public long Id;
            public string Email;
            public string Token;
            public string Action;
            public string FullPath;
            public string OldPath;
            public DateTime ChangeTime;
            public object Info;
        }

        private readonly Dictionary<string, OpenItem> mOpenItems = new Dictionary<string, OpenItem>();
        private readonly List<FeedChange> mFeed = new List<FeedChange>();
        private readonly object mFilesLock = new object();

        private void AddFileRoutes()
        {
            // {Path, ReadOnly, Process}: a handle on an existing file or folder.
            FileRoute("/api/file/open", (r, u) =>
            {
                string p = NormPath(r.Body["Path"]);
                if (!ItemExists(u, p)) throw NotFound();
                return OpenReply(r, u, p);
            });
            // {Path, IsDir, Process}: a new item in an existing folder, opened.
            FileRoute("/api/file/create", (r, u) =>
            {
                string p = NormPath(r.Body["Path"]);
                string full = FullPath(u, p);
                if (p == "/" || ItemExists(u, p)) throw new CloudError(409, "AlreadyExists");
                if (!Directory.Exists(Path.GetDirectoryName(full))) throw NotFound();
                if ((bool)r.Body["IsDir"]) Directory.CreateDirectory(full);
                else File.Create(full).Dispose();
                AddChange(r, u, "Create", p, null);
                return OpenReply(r, u, p);
            });
            // {Path}
            FileRoute("/api/file/info", (r, u) =>
            {
                string p = NormPath(r.Body["Path"]);
                if (!ItemExists(u, p)) throw NotFound();
                return new { Success = true, Path = p, Info = ItemInfo(u, p) };
            });
            // {Handle, Offset, Length}: up to Length bytes, fewer at the end of the file.
            FileRoute("/api/file/read", (r, u) =>
            {
                string full = FullPath(u, Handle(r, u).Path);
                if (!File.Exists(full)) throw NotFound();
                long offset = (long)r.Body["Offset"];
                using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] data = new byte[Math.Max(0, Math.Min((long)r.Body["Length"], fs.Length - offset))];
                    fs.Position = offset;
                    int n = fs.Read(data, 0, data.Length);
                    Array.Resize(ref data, n);
                    return new { Success = true, Data = data };
                }
            });
            // {Handle, Offset, Data (base64)}
            FileRoute("/api/file/write", (r, u) =>
            {
                OpenItem h = Handle(r, u);
                string full = FullPath(u, h.Path);
                if (!File.Exists(full)) throw NotFound();
                byte[] data = (byte[])r.Body["Data"];
                using (var fs = new FileStream(full, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    fs.Position = (long)r.Body["Offset"];
                    fs.Write(data, 0, data.Length);
                    h.End = Math.Max(h.End, fs.Position);
                }
                h.Written = true;
                return new { Success = true, Written = data.Length };
            });
            // {Handle, Path, Replace}: moves the item; handles on it and under it follow.
            FileRoute("/api/file/rename", (r, u) =>
            {
                OpenItem h = Handle(r, u);
                string old = h.Path, dst = NormPath(r.Body["Path"]);
                string from = FullPath(u, old), to = FullPath(u, dst);
                if (!ItemExists(u, old) || !Directory.Exists(Path.GetDirectoryName(to))) throw NotFound();
                if (dst == old) return new { Success = true, Path = dst };
                if (ItemExists(u, dst))
                {
                    if (!(bool)r.Body["Replace"]) throw new CloudError(409, "AlreadyExists");
                    DeleteItem(to);
                }
                if (Directory.Exists(from)) Directory.Move(from, to);
                else File.Move(from, to);
                foreach (OpenItem o in mOpenItems.Values.Where(o => o.Email == u.Email && (o.Path == old || o.Path.StartsWith(old + "/"))))
                    o.Path = dst + o.Path.Substring(old.Length);
                AddChange(r, u, "Rename", dst, old);
                return new { Success = true, Path = dst };
            });
            // {Handle, Delete}: the item goes when the handle is closed.
            FileRoute("/api/file/delete", (r, u) =>
            {
                OpenItem h = Handle(r, u);
                if (!ItemExists(u, h.Path)) throw NotFound();
                h.PendingDelete = (bool)r.Body["Delete"];
                return new { Success = true };
            });
            // {Handle} of a folder: its items.
            FileRoute("/api/file/list", (r, u) =>
            {
                OpenItem h = Handle(r, u);
                string full = FullPath(u, h.Path);
                if (File.Exists(full)) throw new CloudError(400, "NotAFolder");
                if (!Directory.Exists(full)) throw NotFound();
                string prefix = h.Path == "/" ? "/" : h.Path + "/";
                var items = Directory.GetFileSystemEntries(full).Select(f => ItemInfo(u, prefix + Path.GetFileName(f))).ToList();
                return new { Success = true, Path = h.Path, Items = items };
            });
            // {Handle}: a pending delete happens now; data written through the handle is the file's
            // new content, which ends where the furthest write ended, and makes an update in the feed.
            FileRoute("/api/file/close", (r, u) =>
            {
                OpenItem h = Handle(r, u);
                mOpenItems.Remove(h.Id);
                if (ItemExists(u, h.Path) && h.PendingDelete)
                {
                    DeleteItem(FullPath(u, h.Path));
                    AddChange(r, u, "Delete", h.Path, null);
                }
                else if (ItemExists(u, h.Path) && h.Written)
                {
                    using (var fs = new FileStream(FullPath(u, h.Path), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                        fs.SetLength(h.End);
                    AddChange(r, u, "Update", h.Path, null);
                }
                return new { Success = true };
            });
            // {Since}: the user's changes after the change id Since (none for -1), and the newest id.
            FileRoute("/api/changes", (r, u) =>
            {
                long since = (long)r.Body["Since"];
                var changes = mFeed.Where(c => since >= 0 && c.Id > since && c.Email == u.Email)
                    .Select(c => new { c.Id, c.Action, c.FullPath, c.OldPath, c.ChangeTime, c.Info, ByThisSession = c.Token == r.Token })
                    .ToList();
                return new { Success = true, ChangeId = mChangeId, Changes = changes };
            });
        }

        private void FileRoute(string path, Func<CloudRequest, CloudUser, object> handler)
        {
            Route(path, r =>
            {
                CloudUser u = Need(r);
                lock (mFilesLock) return handler(r, u);
            });
        }

        private static CloudError NotFound()
        {
            return new CloudError(404, "NotFound");
        }

        private static string NormPath(JToken path)
        {
            return "/" + ((string)path ?? "").Replace('\\', '/').Trim('/');
        }

        private string FullPath(CloudUser u, string p)
        {
            string root = DataPath("files", u.Email);
            Directory.CreateDirectory(root);
            return p == "/" ? root : Path.Combine(root, p.Substring(1).Replace('/', Path.DirectorySeparatorChar));
        }

        private bool ItemExists(CloudUser u, string p)
        {
            string full = FullPath(u, p);
            return File.Exists(full) || Directory.Exists(full);
        }

        private static void DeleteItem(string full)
        {
            if (Directory.Exists(full)) Directory.Delete(full, true);
            else File.Delete(full);
        }

        private object ItemInfo(CloudUser u, string p)
        {
            string full = FullPath(u, p);
            bool dir = Directory.Exists(full);
            return new
            {
                RecordName = p == "/" ? "" : p.Substring(p.LastIndexOf('/') + 1),
                IsFolder = dir,
                Size = dir ? 0 : new FileInfo(full).Length,
                dwFileAttributes = dir ? 0x10u : 0x80u,
                LastModifyTime = dir ? Directory.GetLastWriteTimeUtc(full) : File.GetLastWriteTimeUtc(full),
                Deleting = mOpenItems.Values.Any(o => o.Email == u.Email && o.Path == p && o.PendingDelete) ? 1 : 0,
            };
        }

        private object OpenReply(CloudRequest r, CloudUser u, string p)
        {
            var h = new OpenItem { Id = Guid.NewGuid().ToString("N"), Email = u.Email, Token = r.Token, Path = p };
            mOpenItems[h.Id] = h;
            return new { Success = true, Handle = h.Id, Path = p, Info = ItemInfo(u, p) };
        }

        private OpenItem Handle(CloudRequest r, CloudUser u)
        {
            OpenItem h;
            if (!mOpenItems.TryGetValue((string)r.Body["Handle"] ?? "", out h) || h.Email != u.Email) throw NotFound();
            return h;
        }

        private void AddChange(CloudRequest r, CloudUser u, string action, string p, string old)
        {
            mFeed.Add(new FeedChange
            {
                Id = ++mChangeId, Email = u.Email, Token = r.Token, Action = action, FullPath = p, OldPath = old,
                ChangeTime = DateTime.UtcNow, Info = action == "Delete" ? null : ItemInfo(u, p),
            });
        }
    }
}
