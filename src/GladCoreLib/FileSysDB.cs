using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ClientShell;

namespace GladCoreLib
{
    /// <summary>
    /// The local copy of the cloud's entries, kept in the file-system database
    /// (DBManager.GetFileSysDB) and brought up to date by folder listings and by the change feed.
    /// Entries are keyed by their cloud path in its one spelling (CloudPath.Normalize).
    /// </summary>
    public static partial class FileSysDB
    {
        static CSDatabaseInterface EntriesDB()
        {
            CSDatabaseInterface db = DBManager.GetFileSysDB(0);
            db.ExecuteCmd("CREATE TABLE IF NOT EXISTS CloudEntries (Path TEXT PRIMARY KEY, Parent TEXT, Name TEXT, IsFolder BIGINT, Size BIGINT, Attributes BIGINT, LastModify BIGINT)");
            return db;
        }

        /// <summary>
        /// The entry at path, or null when there is none.
        /// </summary>
        public static CloudFileInfo GetCloudFileInfo(string path)
        {
            try
            {
                CSDatabaseInterface db = EntriesDB();
                using (DbCommand cmd = db.CreateDBCmd("SELECT Name, IsFolder, Size, Attributes, LastModify FROM CloudEntries WHERE Path=@Path"))
                {
                    db.AddParameter(cmd, "@Path", CloudPath.Normalize(path));
                    DataTable dt = db.GetData(cmd);
                    if (dt == null || dt.Rows.Count == 0)
                        return null;
                    DataRow row = dt.Rows[0];
                    return new CloudFileInfo
                    {
                        RecordName = (string)row[0],
                        IsFolder = Convert.ToInt64(row[1]) != 0,
                        Size = (ulong)Convert.ToInt64(row[2]),
                        dwFileAttributes = (uint)Convert.ToInt64(row[3]),
                        LastModifyTime = new DateTime(Convert.ToInt64(row[4]), DateTimeKind.Utc),
                    };
                }
            }
            catch (Exception e)
            {
                GTrace.TraceException("[FileSysDB][get]" + path, e);
                return null;
            }
        }

        /// <summary>
        /// A listing of folder: its items become the folder's entries.
        /// </summary>
        internal static void SetFolderContent(string folder, List<CloudFileInfo> content)
        {
            try
            {
                folder = CloudPath.Normalize(folder);
                CSDatabaseInterface db = EntriesDB();
                using (DbCommand cmd = db.CreateDBCmd("DELETE FROM CloudEntries WHERE Parent=@Parent"))
                {
                    db.AddParameter(cmd, "@Parent", folder);
                    db.ExecuteNonQuery(cmd);
                }
                foreach (CloudFileInfo info in content)
                    Put(db, (folder == "/" ? "" : folder) + "/" + info.RecordName, info);
            }
            catch (Exception e)
            {
                GTrace.TraceException("[FileSysDB][list]" + folder, e);
            }
        }

        /// <summary>
        /// A change of the feed: a delete drops the entry and everything under it, a rename moves
        /// the entry (what was under it comes back with the next listing), a create or an update
        /// puts the item as the change describes it.
        /// </summary>
        internal static void ApplyChange(FileChangeEntry change)
        {
            try
            {
                CSDatabaseInterface db = EntriesDB();
                if (change.Action == FileChangeAction.FCA_Delete || change.Action == FileChangeAction.FCA_Rename)
                    Remove(db, change.Action == FileChangeAction.FCA_Delete ? change.FullPath : change.OldPath);
                if (change.Action != FileChangeAction.FCA_Delete && change.Info != null)
                    Put(db, change.FullPath, change.Info);
            }
            catch (Exception e)
            {
                GTrace.TraceException("[FileSysDB][change]" + change.Action + "," + change.FullPath, e);
            }
        }

        static void Remove(CSDatabaseInterface db, string path)
        {
            path = CloudPath.Normalize(path);
            using (DbCommand cmd = db.CreateDBCmd("DELETE FROM CloudEntries WHERE Path=@Path OR substr(Path, 1, @Len)=@Prefix"))
            {
                db.AddParameter(cmd, "@Path", path);
                db.AddParameter(cmd, "@Len", path.Length + 1);
                db.AddParameter(cmd, "@Prefix", path + "/");
                db.ExecuteNonQuery(cmd);
            }
        }

        static void Put(CSDatabaseInterface db, string path, CloudFileInfo info)
        {
            path = CloudPath.Normalize(path);
            using (DbCommand cmd = db.CreateDBCmd("DELETE FROM CloudEntries WHERE Path=@Path"))
            {
                db.AddParameter(cmd, "@Path", path);
                db.ExecuteNonQuery(cmd);
            }
            using (DbCommand cmd = db.CreateDBCmd("INSERT INTO CloudEntries (Path, Parent, Name, IsFolder, Size, Attributes, LastModify) VALUES (@Path, @Parent, @Name, @IsFolder, @Size, @Attributes, @LastModify)"))
            {
                db.AddParameter(cmd, "@Path", path);
                db.AddParameter(cmd, "@Parent", CloudPath.Normalize(CloudPath.GetContainer(path)));
                db.AddParameter(cmd, "@Name", info.RecordName ?? "");
                db.AddParameter(cmd, "@IsFolder", info.IsFolder ? 1L : 0L);
                db.AddParameter(cmd, "@Size", (long)info.Size);
                db.AddParameter(cmd, "@Attributes", (long)info.dwFileAttributes);
                db.AddParameter(cmd, "@LastModify", info.LastModifyTime.ToUniversalTime().Ticks);
                db.ExecuteNonQuery(cmd);
            }
        }
    }
}
