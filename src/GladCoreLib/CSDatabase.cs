/*
 * Declares the database kinds and the two interfaces through which the client runs SQL.
 * CSDatabaseInterface builds commands, runs them one at a time or on a connection and transaction
 * the caller shares, and checks whether a database, table, column or index exists.
 * CSDataBaseConnection is that shared connection: it opens, starts a transaction and ends it.
 */
using System;
using System.Data;
using System.Data.Common;

namespace GladCoreLib
{
    public enum CSDBType
    {
        eSqlite,
        eDbMySql,
        eDbPostGres,
    }

    /// <summary>
    /// A client database: SQLite (ClientShell.DBSqlite) or PostgreSQL (ClientShell.DBPostgres).
    /// </summary>
    public interface CSDatabaseInterface
    {
        CSDBType Type { get; }
        CSDBType SubType { get; }
        bool IsSQLExpress { get; }
        DbCommand CreateDBCmd(string Sql);
        CSDataBaseConnection GetDbConnection();
        void AddParameter(DbCommand cmd, string parameterName, object value);
        void ExecuteNonQuery(DbCommand cmd);
        /// <summary>
        /// DbT is the transaction from Conn.StartTranscation, so the statement joins that
        /// transaction.
        /// </summary>
        void ExecuteNonQuery(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd);
        void ExecuteCmdWithExcep(string cmdtxt);
        bool ExecuteCmd(string cmdtxt);
        /// <summary>
        /// Runs the query on the caller's connection and transaction, under the same rule as
        /// ExecuteNonQuery.
        /// </summary>
        DataTable GetData(CSDataBaseConnection Conn, IDisposable DbT, DbCommand cmd);
        DataTable GetData(DbCommand cmd);
        DataTable GetData(string commandText);
        bool IsLive();
        bool DatabaseExists(string DBName);
        bool TableExists(string TableName);
        bool ColExists(string TableName, string ColName);
        bool IndexExists(string TableName, string IndexName);
        void SetDBCommandTimeOut(DbCommand cmd, int Seconds);
    }

    /// <summary>
    /// An open connection of a CSDatabaseInterface, for statements that share a transaction.
    /// </summary>
    public interface CSDataBaseConnection : IDisposable
    {
        void InitConnection();
        DbTransaction StartTranscation();
        /// <summary>
        /// Takes the object StartTranscation returned on this same connection.
        /// </summary>
        void EndTranscation(object DbT);
    }
}
