/*
 * Implements CSDatabaseInterface over Microsoft.Data.Sqlite, one database file per instance, named
 * by the Data Source in m_ConString. Calls without a caller-supplied connection open a
 * DBSqliteConn for that call and dispose it. The overloads that take a connection and transaction
 * run inside the caller's transaction. GetData copies reader rows into an untyped DataTable and
 * returns null on any error, and TableExists and IndexExists check for that null before reading
 * rows. IsLive, DatabaseExists and ColExists return fixed values without touching the file.
 */
using GladCoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace ClientShell
{
    public class DBSqlite : CSDatabaseInterface
    {
        #region "CSDatabaseInterface"
        public CSDBType Type
        {
            get { return CSDBType.eSqlite; }
        }
        public CSDBType SubType
        {
            get { return CSDBType.eSqlite; }
        }
        public bool IsSQLExpress
        {
            get
            {
                return false;
            }
        }
        #endregion

        #region ---- Constructor ----
        /// <summary>
        /// Full SQLite connection string, including Data Source and open mode, built by the caller.
        /// </summary>
        public string m_ConString = "";

        public DBSqlite( string ConnString  )
        {
            m_ConString = ConnString;
            // The whole string is traced, which shows the database file path.
            Trace.WriteLine("[Sqlite][connstr]" + m_ConString);
        }
        #endregion
        #region "Database connection"
        //
        // Return Database specific DbCommand
        //
        public DbCommand CreateDBCmd(string Sql)
        {
            // Returned without a connection; the run methods attach one built from m_ConString or
            // supplied by the caller.
            return new SqliteCommand(Sql);
        }
        //
        // Return Database specific DatabaseConnection
        //
        public CSDataBaseConnection GetDbConnection()
        {
            return new DBSqliteConn(this.m_ConString);
        }

        #endregion
        #region "SQL run"
        public void AddParameter(DbCommand cmd, string parameterName, object value)
        {
            ((SqliteCommand)cmd).Parameters.AddWithValue(parameterName, value);
        }

        //
        // Run SQL and return nothing
        //
        public void ExecuteNonQuery(DbCommand cmd)
        {
            try
            {
                // DBSqliteConn opens the file in its constructor, so with ReadWriteCreate a
                // missing file is created here. The connection is closed on leaving the block, and
                // exceptions reach the caller.
                using (DBSqliteConn conn = new DBSqliteConn(this.m_ConString))
                {
                    cmd.Connection = conn.DBConnection;
                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
            }
        }
        //
        // Run SQL and return nothing
        //
        public void ExecuteNonQuery(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd)
        {
            // Conn must be a DBSqliteConn and DbT a SqliteTransaction or null. When the connection
            // has a transaction open, Microsoft.Data.Sqlite requires the command to carry that
            // same transaction.
            cmd.Connection = ((DBSqliteConn)Conn).DBConnection;
            cmd.Transaction = (SqliteTransaction)DbT;
            cmd.ExecuteNonQuery();
        }
        //
        //
        public void ExecuteCmdWithExcep(string cmdtxt)
        {
            // Errors propagate to the caller; ExecuteCmd below runs the same steps but returns
            // false instead.
            using (SqliteCommand mycmd = new SqliteCommand(cmdtxt))
            {
                using (DBSqliteConn gladCon = new DBSqliteConn(m_ConString))
                {
                    mycmd.Connection = gladCon.DBConnection;
                    mycmd.ExecuteNonQuery();
                }
            }
        }
        //
        //  Execute command without return result
        //
        public bool ExecuteCmd(string cmdtxt)
        {
            try
            {
                using (SqliteCommand mycmd = new SqliteCommand(cmdtxt))
                {
                    using (DBSqliteConn gladCon = new DBSqliteConn(m_ConString))
                    {
                        mycmd.Connection = gladCon.DBConnection;
                        mycmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // The failing SQL text is written to the trace along with the error message.
                Trace.WriteLine("[sqlite][ExecuteCmd]" + cmdtxt + ",excep:" + ex.Message);
                return false;
            }
            finally
            {
            }
        }
        //
        // Run SQL and return result
        //
        public DataTable GetData(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd)
        {
            try
            {
                cmd.Connection = ((DBSqliteConn)Conn).DBConnection;
                cmd.Transaction = (SqliteTransaction)DbT;

                // Copies the reader into a DataTable by hand. SQLite types each value, not each
                // column, so the columns take any type and each value keeps the reader's own.
                using (SqliteDataReader sr = ((SqliteCommand)cmd).ExecuteReader())
                {
                    // Column names come from the reader. A duplicate name, such as two columns
                    // both called "id", makes Columns.Add throw DuplicateNameException, which the
                    // catch turns into null.
                    DataTable dataTable = new DataTable();
                    int fieldCount = sr.FieldCount;
                    for (int i = 0; i < fieldCount; i++)
                    {
                        DataColumn column = new DataColumn();
                        column.DataType = typeof(object);
                        column.ColumnName = sr.GetName(i);
                        dataTable.Columns.Add(column);
                    }
                    while (sr.Read())
                    {
                        DataRow row = dataTable.NewRow();
                        object[] values = new object[fieldCount];
                        // GetValues fills one slot per column, and SQL NULL arrives as
                        // DBNull.Value.
                        sr.GetValues(values);
                        row.ItemArray = values;
                        dataTable.Rows.Add(row);
                    }
                    // A query with no rows still returns a table that has its columns and zero
                    // rows.
                    return dataTable;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[Sqlite][GetData]ex:" + ex.Message);
            }
            return null;
        }

        //
        // Run SQL and return result
        //
        public DataTable GetData(DbCommand cmd)
        {
            // The connection is opened for this query only; the rows are already copied into the
            // table, so the table outlives it.
            using (var conn = new DBSqliteConn(m_ConString))
            {
                return GetData(conn, null, cmd);
            }
        }
        //
        // Run SQL and return result
        //
        public DataTable GetData(string commandText)
        {
            using (DbCommand cmd = this.CreateDBCmd(commandText))
            {
                return this.GetData(cmd);
            }
        }
        #endregion
        #region "Database Table Check"
        public bool IsLive()
        {
            // Returns true without opening the file; DatabaseExists and ColExists below likewise
            // return a fixed false.
            return true;
        }
        public bool DatabaseExists(string DBName)
        {
            return false;
        }
        public bool TableExists(string TableName)
        {
            try
            {
                // sqlite_master compares names with binary collation, so "Users" and "users"
                // differ. The null check covers GetData's error result.
                using (DbCommand cmd = CreateDBCmd("SELECT name FROM sqlite_master WHERE type='table' AND name=@TableName"))
                {
                    AddParameter(cmd, "@TableName", TableName);
                    DataTable dt = GetData(cmd);
                    if ((dt != null) && (dt.Rows != null) && (dt.Rows.Count > 0))
                    {
                        Trace.WriteLine("[sqlite][TableExists]exists:" + TableName);
                        return true;
                    }
                    else
                    {
                        Trace.WriteLine("[sqlite][TableExists]not:" + TableName);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[sqlite][TableExists]ex:" + TableName + "," + ex.ToString());
            }
            return false;
        }
        public bool ColExists(string TableName, string ColName)
        {
            return false;
        }
        public bool IndexExists(string TableName, string IndexName)
        {
            try
            {
                // Matches only indexes on the given table. Indexes that SQLite makes for PRIMARY
                // KEY or UNIQUE constraints appear under sqlite_autoindex names.
                using (DbCommand cmd = CreateDBCmd("SELECT name FROM sqlite_master WHERE type='index' AND tbl_name=@TableName AND name= @IndexName"))
                {
                    AddParameter(cmd, "@TableName", TableName);
                    AddParameter(cmd, "@IndexName", IndexName);
                    DataTable dt = GetData(cmd);
                    if ((dt != null) && (dt.Rows != null) && (dt.Rows.Count > 0))
                    {
                        Trace.WriteLine("[sqlite][IndexExists]exists:" + TableName + ", " + IndexName);
                        return true;
                    }
                    else
                    {
                        Trace.WriteLine("[sqlite][IndexExists]not:" + TableName + ", " + IndexName);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[sqlite][IndexExists]ex:" + ex.Message);
            }

            return false;

        }

        /// <summary>
        /// Sets the command timeout in seconds; the cast throws InvalidCastException for any
        /// command not made by CreateDBCmd.
        /// </summary>
        public void SetDBCommandTimeOut(DbCommand cmd, int Seconds)
        {
            ((SqliteCommand)cmd).CommandTimeout = Seconds;
        }
        #endregion
    }
}
