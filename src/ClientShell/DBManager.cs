/*
 * Picks the storage behind each client database: per-profile SQLite files, or a PostgreSQL server
 * on localhost when the "clientdatabase" setting names something other than sqlite and a
 * decryptable "databasecfg" value is present. The static constructor runs LoadDBConfigure once,
 * setting mDBType and the server connection strings. LoadUserDBConfigure must run later, once a
 * session user is known, to create the per-user database and fill mUserConnString. Settings,
 * audit, named-value, lock and scheduler stores are SQLite in every mode, while the file-system,
 * recent-files and per-task getters switch on mDBType. Every SQLite getter first creates the
 * file's folder through EnsureFolderExist.
 */
using GladCoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Diagnostics;
using System.IO;

namespace ClientShell
{
    public class DBManager
    {
        /// <summary>
        /// Backend chosen by LoadDBConfigure; it stays eSqlite unless a full Postgres configuration
        /// is decoded.
        /// </summary>
        private static CSDBType mDBType;
        /// <summary>
        /// Server connection string for the shared "main" database, used by GetFileSysDB in
        /// Postgres mode; null in SQLite mode.
        /// </summary>
        private static string mConnString;
        /// <summary>
        /// Same server string without a Database key. It is used to check for and create the
        /// per-user database, and as the prefix of mUserConnString.
        /// </summary>
        private static string mNoDBConnString;
        /// <summary>
        /// Connection string for the per-user database; it stays null until LoadUserDBConfigure
        /// runs in Postgres mode.
        /// </summary>
        private static string mUserConnString;
        /// <summary>
        /// FILETIME number of the last LoadDBConfigure call, written to traces so a later
        /// LoadUserDBConfigure trace can be matched to the load it follows.
        /// </summary>
        private static string mTest;

        static DBManager()
        {
            mDBType = CSDBType.eSqlite;
            mConnString = null;
            mNoDBConnString = null;
            mUserConnString = null;
            mTest = null;
            LoadDBConfigure();
        }

        public static void LoadDBConfigure()
        {
            DateTime dt = DateTime.Now;
            dt = dt.ToLocalTime();
            // ToFileTime gives a count of 100-nanosecond ticks since 1601 UTC, so mTest holds only
            // digits.
            mTest = "" + dt.ToFileTime();
            Trace.WriteLine("[DBMgr]LoadConfig:" + mTest);
            string dbtype = CommonUtils.GetGladRegValue("clientdatabase") as string;
            // The match is exact and case-sensitive: a missing or empty value or "sqlite" keeps
            // SQLite, while any other text, "SQLite" included, tries the Postgres path.
            if (string.IsNullOrEmpty(dbtype) || dbtype == "sqlite")
            {
                Trace.WriteLine("[DBMgr]LoadConfig: sqlite");
                mDBType = CSDBType.eSqlite;
            }
            else
            {
                string cfg = CommonUtils.GetGladRegValue("databasecfg") as string;
                if (string.IsNullOrEmpty(cfg))
                {
                    Trace.WriteLine("[DBMgr]LoadConfig: no postgres config");
                    // Without the encrypted config there is no port or credentials to connect
                    // with, so SQLite is kept.
                    mDBType = CSDBType.eSqlite;
                }
                else
                {
                    try
                    {
                        // The decrypted text holds one value per line: port, user name and
                        // password, in that order; any further lines are ignored.
                        string[] sa = CommonUtilsShared.DecryptString(cfg, "<config-decryption-key>").Split('\n');
                        Trace.WriteLine("[DBMgr]LoadConfig: posgres-2:" + sa.Length);

                        // For lines P, U and W this gives
                        // "Host=localhost;Port=P;Username=U;Password=W;Database=main;". Fewer than
                        // three lines throws IndexOutOfRangeException while the arguments are
                        // built, before either string is assigned.
                        mConnString = string.Format("Host=localhost;Port={0};Username={1};Password={2};Database={3};", sa[0], sa[1], sa[2], "main");
                        mNoDBConnString = string.Format("Host=localhost;Port={0};Username={1};Password={2};", sa[0], sa[1], sa[2]);

                        Trace.WriteLine("[DBMgr]LoadConfig: posgres-1");
                        mDBType = CSDBType.eDbPostGres;
                    }
                    catch (Exception ex)
                    {
                        // A failed decryption or a short config lands here and leaves mDBType as
                        // it was, which on the first load is eSqlite.
                        Trace.WriteLine("[DBMgr]LoadConfig: exce:" + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the per-user database name from the session user name by replacing every
        /// character that is not a letter or digit with an underscore, so "a.b-c" becomes "a_b_c".
        /// Char.IsLetterOrDigit accepts Unicode letters, so non-ASCII letters are kept, and names
        /// such as "a.b" and "a-b" both map to "a_b".
        /// </summary>
        public static string UserDBName
        {
            get
            {
                char[] ids = ClientCtrl.SessionUserName.ToCharArray(); 
                for (int i = 0; i < ids.Length; i++)
                {
                    char c = ids[i];
                    if (Char.IsLetterOrDigit(c))
                        continue;
                    else
                        ids[i] = '_';
                }
                return new string(ids);
            }
        }
 

        /// <summary>
        /// Must be called after the session user is set and before the per-task and recent-files
        /// getters are used in Postgres mode, because they read mUserConnString. In SQLite mode it
        /// returns at once and the user string stays null.
        /// </summary>
        public static void LoadUserDBConfigure()
        {
            Trace.WriteLine("[DBMgr]LoadUserConfig:" + mDBType + "," + mTest);
            if (mDBType == CSDBType.eSqlite)
                return;
    
            Trace.WriteLine("[DBMgr]LoadUserConfig: postgres:" + UserDBName);
            try
            {
                var psqlDB = new DBPostgres(mNoDBConnString);
                // DatabaseExists also returns false on any query error, and then the create is
                // attempted. The double quotes keep the name's case in CREATE DATABASE, and
                // UserDBName limits it to letters, digits and underscores.
                if (!psqlDB.DatabaseExists(UserDBName))
                    psqlDB.ExecuteCmdWithExcep("create database \"" + UserDBName + "\"");
            }
            catch (Exception)
            {

            }

            // Set even when the check or create above failed. The trailing ';' of mNoDBConnString
            // lets the Database key be appended directly.
            mUserConnString = mNoDBConnString + "Database=" + UserDBName + ";";
        }
        /// <summary>
        /// Shared settings file under the profile root. ReadWriteCreate makes SQLite create a
        /// missing file on first open but not its folder, so EnsureFolderExist runs first.
        /// </summary>
        public static CSDatabaseInterface GetSettingsDB()
        {
            var csb = new SqliteConnectionStringBuilder();
            csb.DataSource = WOSSystemInfo.ProfilePathRoot + "\\gsettings.db";
            csb.Mode = SqliteOpenMode.ReadWriteCreate;
            EnsureFolderExist(csb.DataSource);
            return new ClientShell.DBSqlite(csb.ToString());
        }
        public static CSDatabaseInterface GetAuditTraceDB()
        {
            var csb = new SqliteConnectionStringBuilder();
            csb.DataSource = WOSSystemInfo.ProfilePathRoot + "\\logging\\v10_audittrace.db";
            csb.Mode = SqliteOpenMode.ReadWriteCreate;
            EnsureFolderExist(csb.DataSource);
            return new ClientShell.DBSqlite(csb.ToString());
        }
        /// <summary>
        /// Same file name as GetSettingsDB but under the per-user root, so each user has a separate
        /// settings store.
        /// </summary>
        public static CSDatabaseInterface GetUserSettingsDB()
        {
            var csb = new SqliteConnectionStringBuilder();
            csb.DataSource = WOSSystemInfo.ProfileUserPathRoot + "\\gsettings.db";
            csb.Mode = SqliteOpenMode.ReadWriteCreate;
            EnsureFolderExist(csb.DataSource);
            return new ClientShell.DBSqlite(csb.ToString());
        }
        public static CSDatabaseInterface GetNamedValueDB()
        {
            Trace.WriteLine("[NVS]init");
            var csb = new SqliteConnectionStringBuilder();
            csb.DataSource = WOSSystemInfo.ProfilePathRoot + "\\nvs.db";
            csb.Mode = SqliteOpenMode.ReadWriteCreate;
            EnsureFolderExist(csb.DataSource);
            Trace.WriteLine("[NVS]init:" + csb.ToString());

            CSDatabaseInterface db = new DBSqlite(csb.ToString());
            if (db == null)
                Trace.WriteLine("[NVS]init:" + csb.ToString() + ", null");
            else
                Trace.WriteLine("[NVS]init:" + csb.ToString() + ", good");
            return db;
        }
        public static CSDatabaseInterface GetFileLockDB()
        {
            var csb = new SqliteConnectionStringBuilder();
            csb.DataSource = WOSSystemInfo.ProfileUserPathRoot + "\\filesys\\locks.db";
            csb.Mode = SqliteOpenMode.ReadWriteCreate;
            EnsureFolderExist(csb.DataSource);
            return new ClientShell.DBSqlite(csb.ToString());
        }
        /// <summary>
        /// In SQLite mode PartNo becomes a file-name suffix, so part 3 opens
        /// "FileSysDB\v1_filesys.db_3". In Postgres mode every part shares the "main" database from
        /// mConnString and PartNo is not used.
        /// </summary>
        public static CSDatabaseInterface GetFileSysDB(int PartNo ) 
        {
            if (mDBType == CSDBType.eSqlite)
            {
                var csb = new SqliteConnectionStringBuilder();
                csb.DataSource = WOSSystemInfo.ProfileUserPathRoot + "\\FileSysDB\\v1_filesys.db_" + PartNo;
                csb.Mode = SqliteOpenMode.ReadWriteCreate;
                EnsureFolderExist(csb.DataSource);
                Trace.WriteLine("[DBMgr][GetFileSysDB]" + csb.DataSource);
                return new ClientShell.DBSqlite(csb.ToString());
            }
            else
            {
                return new DBPostgres(mConnString);

            }
        }
        public static CSDatabaseInterface GetSchedulerDB()
        {
            var csb = new SqliteConnectionStringBuilder();
            csb.DataSource = WOSSystemInfo.ProfileUserPathRoot + "\\scheduler\\v10_schduler.db";
            csb.Mode = SqliteOpenMode.ReadWriteCreate;
            EnsureFolderExist(csb.DataSource);
            return new ClientShell.DBSqlite(csb.ToString());
        }
        /// <summary>
        /// TaskId becomes the file name, giving one SQLite file per task in the scheduler folder;
        /// in Postgres mode all tasks share the per-user database.
        /// </summary>
        public static CSDatabaseInterface GetSubTaskDB(string TaskId)
        {
            if (mDBType == CSDBType.eSqlite)
            {
                var csb = new SqliteConnectionStringBuilder();
                csb.DataSource = WOSSystemInfo.ProfileUserPathRoot + "\\scheduler\\" + TaskId + ".db";
                csb.Mode = SqliteOpenMode.ReadWriteCreate;
                EnsureFolderExist(csb.DataSource);
                return new ClientShell.DBSqlite(csb.ToString());
            }
            else
            {
                return new DBPostgres(mUserConnString);

            }



        }
        /// <summary>
        /// Same per-task scheme as GetSubTaskDB, under the tasklogging folder.
        /// </summary>
        public static CSDatabaseInterface GetTaskProcessAuditDB(string TaskId)
        {
            if (mDBType == CSDBType.eSqlite)
            {
                var csb = new SqliteConnectionStringBuilder();
                csb.DataSource = WOSSystemInfo.ProfileUserPathRoot + "\\tasklogging\\" + TaskId + ".db";
                csb.Mode = SqliteOpenMode.ReadWriteCreate;
                EnsureFolderExist(csb.DataSource);
                return new ClientShell.DBSqlite(csb.ToString());
            }
            else
            {
                return new DBPostgres(mUserConnString);
            }
        }
        public static CSDatabaseInterface GetBackupSyncSubTaskDB(string TaskId)
        {
            if (mDBType == CSDBType.eSqlite)
            {
                var csb = new SqliteConnectionStringBuilder();
                csb.DataSource = WOSSystemInfo.ProfileUserPathRoot + "\\BackupSyncTask\\" + TaskId + ".db";
                csb.Mode = SqliteOpenMode.ReadWriteCreate;
                EnsureFolderExist(csb.DataSource);
                return new ClientShell.DBSqlite(csb.ToString());
            }
            else
            {
                return new DBPostgres(mUserConnString);

            }
        }
        /// <summary>
        /// Per-user recent-changes file beside the file-system parts; in Postgres mode it uses the
        /// per-user database rather than "main".
        /// </summary>
        public static CSDatabaseInterface GetRecentFilesDB()
        {
            if (mDBType == CSDBType.eSqlite)
            {
                var csb = new SqliteConnectionStringBuilder();
                csb.DataSource = WOSSystemInfo.ProfileUserPathRoot + "\\FileSysDB\\v1_LastChanges.db";
                csb.Mode = SqliteOpenMode.ReadWriteCreate;
                EnsureFolderExist(csb.DataSource);
                return new ClientShell.DBSqlite(csb.ToString());
            }
            else
            {
                return new DBPostgres(mUserConnString);

            }
        }

        /// <summary>
        /// Takes the parent folder of a database file path. Any error while creating it is
        /// swallowed, so the failure surfaces only when SQLite later opens the file.
        /// </summary>
        private static void EnsureFolderExist(string path)
        {
            string dir = Path.GetDirectoryName(path);
            try
            {
                if (Directory.Exists(dir) == false)
                    Directory.CreateDirectory(dir);
            }
            catch (Exception)
            {
                // no access rights 
            }
        }
    }
}
