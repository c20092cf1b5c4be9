/*
 * Keeps named string settings in two tables of the settings database: WOSSettings, one value per
 * name, and CSSettings, one value per name and tag. Every write or delete first runs its class's
 * Initialize to create the table if it is not there, but reads do not, so a read relies on
 * Initialize or an earlier write having run. Values are stored as text; GetBoolean and GetDWORD
 * parse the string that GetString returns and fall back to a default.
 */
using System;
using System.Data;
using System.Data.Common;
using ClientShell;

namespace GladCoreLib
{
    /// <summary>
    /// The client's named settings, kept in the settings database (DBManager.GetSettingsDB), so
    /// they last across processes.
    /// </summary>
    public static class WOSSettings
    {
        public static void Initialize()
        {
            // IF NOT EXISTS lets this run before every write and leave the stored rows as they
            // are.
            DBManager.GetSettingsDB().ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS WOSSettings (Name TEXT PRIMARY KEY, Value TEXT)");
        }

        /// <summary>
        /// Null when the setting is not there.
        /// </summary>
        public static string GetString(string name)
        {
            CSDatabaseInterface db = DBManager.GetSettingsDB();
            using (DbCommand cmd = db.CreateDBCmd("SELECT Value FROM WOSSettings WHERE Name=@Name"))
            {
                db.AddParameter(cmd, "@Name", name);
                DataTable dt = db.GetData(cmd);
                // A missing row and a stored SQL NULL both read as null, so a caller cannot tell a
                // setting set to null from one that was never set.
                if (dt == null || dt.Rows.Count == 0 || dt.Rows[0][0] is DBNull) return null;
                return (string)dt.Rows[0][0];
            }
        }

        public static void SetString(string name, string value)
        {
            Initialize();
            CSDatabaseInterface db = DBManager.GetSettingsDB();
            // Name is the primary key, so setting an existing name replaces its row instead of
            // adding a second one.
            using (DbCommand cmd = db.CreateDBCmd("INSERT OR REPLACE INTO WOSSettings (Name, Value) VALUES (@Name, @Value)"))
            {
                db.AddParameter(cmd, "@Name", name);
                // A null value is stored as SQL NULL, which GetString reads back as null.
                db.AddParameter(cmd, "@Value", (object)value ?? DBNull.Value);
                db.ExecuteNonQuery(cmd);
            }
        }

        public static void Delete(string name)
        {
            Initialize();
            CSDatabaseInterface db = DBManager.GetSettingsDB();
            using (DbCommand cmd = db.CreateDBCmd("DELETE FROM WOSSettings WHERE Name=@Name"))
            {
                db.AddParameter(cmd, "@Name", name);
                db.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// "1"/"true" and "0"/"false" (any case); anything else gives def.
        /// </summary>
        public static bool GetBoolean(string name, bool def)
        {
            string v = GetString(name);
            // For example "TRUE" gives true, while "yes", "" or a missing setting (null, which
            // matches neither test) gives def.
            if (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)) return true;
            if (v == "0" || string.Equals(v, "false", StringComparison.OrdinalIgnoreCase)) return false;
            return def;
        }

        public static uint GetDWORD(string name, uint def)
        {
            uint v;
            // TryParse fails on null, on text such as "-1" and on anything above 4294967295, so
            // each of these gives def.
            return uint.TryParse(GetString(name), out v) ? v : def;
        }
    }

    /// <summary>
    /// Settings grouped by tag (such as the last session's), in the same settings database.
    /// </summary>
    public static class CSSettings
    {
        public static string TagLastSession
        {
            get { return "LastSession"; }
        }

        public static void Initialize()
        {
            // The key is the pair, so one name under two tags is two rows, and SetSingleSetting
            // replaces only the row with the same name and tag.
            DBManager.GetSettingsDB().ExecuteCmdWithExcep("CREATE TABLE IF NOT EXISTS CSSettings (Name TEXT, Tag TEXT, Value TEXT, PRIMARY KEY (Name, Tag))");
        }

        public static string GetSingleSetting(string name, string tag)
        {
            CSDatabaseInterface db = DBManager.GetSettingsDB();
            using (DbCommand cmd = db.CreateDBCmd("SELECT Value FROM CSSettings WHERE Name=@Name AND Tag=@Tag"))
            {
                db.AddParameter(cmd, "@Name", name);
                db.AddParameter(cmd, "@Tag", tag);
                DataTable dt = db.GetData(cmd);
                if (dt == null || dt.Rows.Count == 0 || dt.Rows[0][0] is DBNull) return null;
                return (string)dt.Rows[0][0];
            }
        }

        public static void SetSingleSetting(string name, string tag, string value)
        {
            Initialize();
            CSDatabaseInterface db = DBManager.GetSettingsDB();
            using (DbCommand cmd = db.CreateDBCmd("INSERT OR REPLACE INTO CSSettings (Name, Tag, Value) VALUES (@Name, @Tag, @Value)"))
            {
                db.AddParameter(cmd, "@Name", name);
                db.AddParameter(cmd, "@Tag", tag);
                db.AddParameter(cmd, "@Value", (object)value ?? DBNull.Value);
                db.ExecuteNonQuery(cmd);
            }
        }
    }
}
