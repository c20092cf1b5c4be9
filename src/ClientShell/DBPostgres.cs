/*
 * Implements CSDatabaseInterface over Npgsql for a PostgreSQL server. Calls that take no
 * connection build a DBPostgresConn from m_ConString for that call alone and dispose it
 * afterwards. The overloads that take a connection and transaction let a caller run several
 * statements in one transaction. Queries run from GetData(string) to GetData(DbCommand) to
 * GetData(connection, transaction, command), which fills a DataSet and returns its first table.
 * The existence checks query the catalog views with bound parameters, lower-casing names to match
 * how PostgreSQL stores unquoted identifiers, and report false on any error.
 */
using GladCoreLib;
using Npgsql;
using System;
using System.Data;
using System.Data.Common;

namespace ClientShell
{
    class DBPostgres : CSDatabaseInterface
    {
        #region "CSDatabaseInterface"
        public CSDBType Type
        {
            get { return CSDBType.eDbMySql; }
        }
        public CSDBType SubType
        {
            get { return CSDBType.eDbPostGres; }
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
        /// Connection string given at construction. Each call that opens its own connection uses
        /// it, and TableExists parses the database name out of it.
        /// </summary>
        public string m_ConString = "";

        public DBPostgres(string ConnString)
        {
            m_ConString = ConnString;
            // Only a marker is traced; the connection string, which carries the password, is not
            // written out.
            GTrace.TraceI("[pgq][connstr]");
        }
        #endregion
        #region "Database connection"
        //
        // Return Database specific DbCommand
        //
        public DbCommand CreateDBCmd(string Sql)
        {
            // The command has no connection yet; the Execute and GetData methods attach one before
            // running it.
            return new NpgsqlCommand(Sql);
        }
        //
        // Return Database specific DatabaseConnection
        //
        public CSDataBaseConnection GetDbConnection()
        {
            return new DBPostgresConn(m_ConString);
        }
        #endregion
        #region "SQL run"
        public void AddParameter(DbCommand cmd, string parameterName, object value)
        {
            ((NpgsqlCommand)cmd).Parameters.AddWithValue(parameterName, value);
        }

        //
        // Run SQL and return nothing
        //
        public void ExecuteNonQuery(DbCommand cmd)
        {
            // Opens a connection for this one statement and disposes it afterwards; exceptions
            // pass to the caller, because the finally block is empty.
            try
            {
                using (DBPostgresConn conn = new DBPostgresConn(m_ConString))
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
            // The caller owns the connection and transaction. Conn must be a DBPostgresConn and
            // DbT an NpgsqlTransaction or null, where null runs the statement outside any
            // transaction.
            cmd.Connection = ((DBPostgresConn)Conn).DBConnection;
            cmd.Transaction = (NpgsqlTransaction)DbT;
            cmd.ExecuteNonQuery();
        }
        //
        //
        public void ExecuteCmdWithExcep(string cmdtxt)
        {
            // Unlike ExecuteCmd, errors propagate to the caller; LoadUserDBConfigure uses this for
            // CREATE DATABASE and catches the exception there.
            using (NpgsqlCommand mycmd = new NpgsqlCommand(cmdtxt))
            {
                using (DBPostgresConn gladCon = new DBPostgresConn(m_ConString))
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
            // Runs the same steps as ExecuteCmdWithExcep, but any failure is traced with the SQL
            // text and reported as false.
            try
            {
                using (NpgsqlCommand mycmd = new NpgsqlCommand(cmdtxt))
                {
                    using (DBPostgresConn gladCon = new DBPostgresConn(m_ConString))
                    {
                        mycmd.Connection = gladCon.DBConnection;
                        mycmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[ExecuteCmd]GladNpgsqlDatabase:" + cmdtxt + ",excep:" + ex.Message);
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
                // The casts require objects from this backend; a null DbT leaves the command
                // outside any transaction.
                cmd.Connection = ((DBPostgresConn)Conn).DBConnection;
                cmd.Transaction = (NpgsqlTransaction)DbT;

                using (DataSet myDataSet = new DataSet())
                using (NpgsqlDataAdapter da = new NpgsqlDataAdapter())
                {
                    // The adapter adds one table per result set and only the first is returned. A
                    // statement with no result set makes Tables[0] throw, and the method returns
                    // null.
                    da.SelectCommand = (NpgsqlCommand)cmd;
                    da.Fill(myDataSet);
                    return myDataSet.Tables[0];
                }
            }
            catch (Exception ex)
            {
                // Callers get null on any error. In the existence checks below, reading Rows from
                // that null throws inside their own try and ends as false.
                GTrace.TraceI("[pgq][GetData]ex:" + ex.Message);
            }
            return null;
        }

        //
        // Run SQL and return result
        //
        public DataTable GetData(DbCommand cmd)
        {
            // The connection lives only for this query; the filled table holds the values in
            // memory, so it can still be read after the connection is disposed.
            using (var conn = new DBPostgresConn(m_ConString))
            {
                return GetData(conn, null, cmd);
            }
        }
        //
        // Run SQL and return result
        //
        public DataTable GetData(string commandText)
        {
            using (DbCommand cmd = CreateDBCmd(commandText))
            {
                return GetData(cmd);
            }
        }
        #endregion
        #region "Database Table Check"
        public bool IsLive()
        {
            try
            {
                // Any row in information_schema.tables counts as live; a null from GetData throws
                // on dt.Rows and is caught, giving false.
                DataTable dt = GetData("SELECT  TABLE_NAME, TABLE_SCHEMA   FROM INFORMATION_SCHEMA.TABLES ");
                if (dt.Rows.Count > 0)
                {
                    GTrace.TraceI("[GladNpgsqlDatabase][IsLive]IsLive, exist");
                    return true;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[GladNpgsqlDatabase][IsLive]IsLive, excep:" + ex.Message);
            }

            return false;
        }
        public bool DatabaseExists(string DBName)
        {
            try
            {
                // pg_database has one row per database with unique names, so a match gives exactly
                // one row. The name is compared as given, so "Abc" does not match "abc".
                using (DbCommand cmd = CreateDBCmd("SELECT datname FROM pg_catalog.pg_database WHERE datname=@DBName"))
                {
                    AddParameter(cmd, "@DBName", DBName);
                    DataTable dt = GetData(cmd);
                    if (dt.Rows.Count == 1)
                    {
                        GTrace.TraceI("[GladNpgsqlDatabase]DatabaseExists, exist");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[GladNpgsqlDatabase]DatabaseExists, excep:" + ex.Message);
            }

            return false;

        }
        public bool TableExists(string TableName)
        {
            // Lower-casing matches unquoted table names, which PostgreSQL stores folded to lower
            // case; a table created under a quoted mixed-case name is not found.
            TableName = TableName.ToLower();
            try
            {
                // Pulls the Database value out of the connection string, so "...;Database=main;"
                // yields "main". Pieces without exactly one '=' are skipped and the key match
                // ignores case; with no Database key dbName stays "" and no table matches.
                string[] conStrArray = m_ConString.Split(';');
                string dbName = "";
                foreach (string str in conStrArray)
                {
                    string[] keyValue = str.Split('=');
                    if (keyValue.Length != 2)
                        continue;
                    if (String.Compare(keyValue[0], "database", true) == 0)
                    {
                        dbName = keyValue[1];
                        break;
                    }
                }
                using (DbCommand cmd = CreateDBCmd("SELECT  *  FROM INFORMATION_SCHEMA.TABLES  WHERE TABLE_NAME=@TableName AND TABLE_CATALOG=@DbName"))
                {
                    AddParameter(cmd, "@TableName", TableName);
                    AddParameter(cmd, "@DbName", dbName);
                    DataTable dt = GetData(cmd);
                    // Only a count of exactly one returns true. The query has no schema filter, so
                    // same-named tables in two schemas of the database give two rows and false.
                    if (dt.Rows.Count == 1)
                    {
                        GTrace.TraceI("[GladNpgsqlDatabase]TableExists, exist");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[GladNpgsqlDatabase]TableExists, excep:" + ex.Message);
            }

            return false;
        }

        public bool ColExists(string TableName, string ColName)
        {
            try
            {
                // Unquoted names are folded to lower case, as in TableExists. Any failure gives
                // false.
                using (DbCommand cmd = CreateDBCmd("SELECT column_name FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@TableName AND COLUMN_NAME ILIKE @ColName"))
                {
                    AddParameter(cmd, "@TableName", TableName.ToLower());
                    // ILIKE compares the column name without regard to case, and any '%' or '_' in
                    // ColName acts as a wildcard.
                    AddParameter(cmd, "@ColName", ColName);
                    DataTable dt = GetData(cmd);
                    if (dt.Rows.Count > 0)
                    {
                        GTrace.TraceI("[GladNpgsqlDatabase]ColExists, exist");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[GladNpgsqlDatabase]ColExists, excep:" + ex.Message);
            }
            return false;
        }
        public bool IndexExists(string TableName, string IndexName)
        {
            try
            {
                // Tries the index query first, then the constraint query. Either query finding a
                // row counts as the index existing. Unquoted names are folded to lower case.
                using (DbCommand cmd = CreateDBCmd("SELECT indexname FROM pg_indexes WHERE tablename=@TableName AND indexname=@IndexName"))
                {
                    AddParameter(cmd, "@TableName", TableName.ToLower());
                    AddParameter(cmd, "@IndexName", IndexName.ToLower());
                    DataTable dt = GetData(cmd);
                    if (dt.Rows.Count > 0)
                    {
                        GTrace.TraceI("[GladNpgsqlDatabase]IndexExists, exist");
                        return true;
                    }
                }
                // The constraint view also lists check and foreign-key constraints, which have no
                // entry in pg_indexes, so a matching constraint name of any kind also returns
                // true.
                using (DbCommand cmd = CreateDBCmd("SELECT constraint_name FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE TABLE_NAME=@TableName AND CONSTRAINT_NAME=@IndexName"))
                {
                    AddParameter(cmd, "@TableName", TableName.ToLower());
                    AddParameter(cmd, "@IndexName", IndexName.ToLower());
                    DataTable dt = GetData(cmd);
                    if (dt.Rows.Count > 0)
                    {
                        GTrace.TraceI("[GladNpgsqlDatabase]IndexExists, exist");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[GladNpgsqlDatabase]IndexExists, excep:" + ex.Message);
            }

            return false;

        }

        /// <summary>
        /// Sets the command timeout in seconds; the cast throws InvalidCastException for any
        /// command not made by CreateDBCmd.
        /// </summary>
        public void SetDBCommandTimeOut(DbCommand cmd, int Seconds)
        {
            ((NpgsqlCommand)cmd).CommandTimeout = Seconds;
        }
        #endregion
    }
}
