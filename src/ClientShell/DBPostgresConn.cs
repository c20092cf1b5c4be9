/*
 * Holds a single lazily opened Npgsql connection built from a connection string and offers
 * begin/commit transaction helpers on it.
 */
using System;
using Npgsql;
using GladCoreLib;

namespace ClientShell
{
    public class DBPostgresConn : CSDataBaseConnection, IDisposable
    {
        NpgsqlConnection mConn = null;
        string mConnString = null;
        public DBPostgresConn(string ConnString)
        {
            mConnString = ConnString;
            InitConnection();
        }

        public void InitConnection()
        {
            // Opens only once; after Dispose sets mConn to null, the next DBConnection access
            // opens a new connection.
            if (mConn != null) return;
            mConn = new NpgsqlConnection(mConnString);
            mConn.Open();
        }

        public NpgsqlConnection DBConnection
        {
            get
            {
                InitConnection();
                return mConn;
            }
        }

        public System.Data.Common.DbTransaction StartTranscation()
        {
            // Uses mConn directly, so the connection the constructor opened must still exist.
            return mConn.BeginTransaction();
        }

        public void EndTranscation(object DbT)
        {
            ((NpgsqlTransaction)DbT).Commit();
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
