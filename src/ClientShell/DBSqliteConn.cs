/*
 * Wraps one SqliteConnection that is opened as soon as the object is built. DBConnection opens a
 * fresh one if Dispose has cleared it. StartTranscation begins a transaction on that connection,
 * and EndTranscation commits the transaction passed in. Dispose closes the connection, disposes it
 * and sets it to null.
 */
using GladCoreLib;
using Microsoft.Data.Sqlite;
using System;
using System.Data.Common;

namespace ClientShell
{
    public class DBSqliteConn : CSDataBaseConnection, IDisposable
    {
        private SqliteConnection mConn = null;
        private string mConnString = null;

        //
        // Create Datbase and User log access
        //
        public DBSqliteConn(string ConnString)
        {
            mConnString = ConnString;
            InitConnection();
        }

        public void InitConnection()
        {
            if (mConn != null)
                return;
            mConn = new SqliteConnection(mConnString);
            mConn.Open();
        }
        public DbTransaction StartTranscation()
        {
            return mConn.BeginTransaction();
        }
        public void EndTranscation(object DbT)
        {
            ((SqliteTransaction)DbT).Commit();
        }
        public SqliteConnection DBConnection
        {
            get
            {
                InitConnection();
                return mConn;
            }
        }
        #region IDisposable Members
        public void Dispose()
        {
            mConn.Close();
            mConn.Dispose();
            mConn = null;
        }
        #endregion
    }
}
