using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ClientShell;
using user;

namespace GladCoreLib
{
    /// <summary>
    /// The folders the user keeps available offline, in the OfflineFolders table of the file
    /// system database (DBManager.GetFileSysDB), by user.
    /// </summary>
    public static partial class FileSysDB
    {
        /// <summary>
        /// Runs CREATE TABLE IF NOT EXISTS on every open, so no caller needs a setup step. The key
        /// (UserName, Folder) allows one row per folder for each user.
        /// </summary>
        private static CSDatabaseInterface OpenOffline()
        {
            CSDatabaseInterface db = DBManager.GetFileSysDB(0);
            db.ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS OfflineFolders (UserName TEXT NOT NULL, Folder TEXT NOT NULL, EnabledTime TEXT, PRIMARY KEY (UserName, Folder))");
            return db;
        }

        /// <summary>
        /// Each folder with the time it was made available offline.
        /// </summary>
        public static List<NamedValue> GetOfflineFolders()
        {
            List<NamedValue> list = new List<NamedValue>();
            CSDatabaseInterface db = OpenOffline();
            // Reads only the session user's folders. A failed query gives an empty list rather
            // than an exception, through Rows.
            using (DbCommand cmd = db.CreateDBCmd("SELECT Folder, EnabledTime FROM OfflineFolders WHERE UserName=@UserName ORDER BY Folder"))
            {
                db.AddParameter(cmd, "@UserName", ClientCtrl.SessionUserName);
                foreach (DataRow row in SubTaskMgr.Rows(db, cmd))
                    list.Add(new NamedValue { Name = (string)row[0], Value = row[1] as string });
            }
            return list;
        }

        /// <summary>
        /// Deletes first and inserts only when Offline is true. Setting a folder offline again
        /// therefore refreshes EnabledTime, and Offline false only removes the row.
        /// </summary>
        public static void SetOfflineFolder(string Folder, bool Offline)
        {
            CSDatabaseInterface db = OpenOffline();
            using (DbCommand cmd = db.CreateDBCmd("DELETE FROM OfflineFolders WHERE UserName=@UserName AND Folder=@Folder"))
            {
                db.AddParameter(cmd, "@UserName", ClientCtrl.SessionUserName);
                db.AddParameter(cmd, "@Folder", Folder);
                db.ExecuteNonQuery(cmd);
            }
            if (!Offline) return;
            using (DbCommand cmd = db.CreateDBCmd("INSERT INTO OfflineFolders (UserName, Folder, EnabledTime) VALUES (@UserName, @Folder, @EnabledTime)"))
            {
                db.AddParameter(cmd, "@UserName", ClientCtrl.SessionUserName);
                db.AddParameter(cmd, "@Folder", Folder);
                // Stored as UTC round-trip ("o") text, so the text order is also the time order.
                db.AddParameter(cmd, "@EnabledTime", DateTime.UtcNow.ToString("o"));
                db.ExecuteNonQuery(cmd);
            }
        }
    }
}
