/*
 * Checks how DBManager picks and uses its stores: with no database setting every store is a SQLite
 * file under the test profile, and a "postgres" setting whose encrypted config decrypts to three
 * lines switches to PostgreSQL. Each test starts from a fresh profile in the constructor.
 * UsePostgres or Dispose writes the two TallanorKey values and then reloads the configuration.
 * RunStatements runs the same parameterised inserts, transactions and read-back against either
 * backend, with "@" as the parameter prefix for both.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using GladCoreLib;
using Npgsql;
using Xunit;

namespace ClientShell.Tests
{
    public class DBManagerTests : IDisposable
    {
        /// <summary>
        /// Configs encrypted with this key are the ones DBManager can read; the config-rejection
        /// test encrypts with another key to show that a mismatch leaves SQLite in place.
        /// </summary>
        const string Key = "<config-decryption-key>";
        /// <summary>
        /// Port, user and password come from the environment so the PostgreSQL test can reach a
        /// local server; they are joined by newlines, in this order, to form the plain config.
        /// </summary>
        static readonly string PgPort = Environment.GetEnvironmentVariable("CS_PG_PORT") ?? "5432";
        static readonly string PgUser = Environment.GetEnvironmentVariable("CS_PG_USER") ?? "clientshell";
        static readonly string PgPassword = Environment.GetEnvironmentVariable("CS_PG_PASSWORD") ?? "clientshell";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own profile folder and
        /// its own SQLite files.
        /// </summary>
        public DBManagerTests()
        {
            TestProfile.New();
        }

        /// <summary>
        /// xUnit calls this after each test. Clearing both keys and reloading returns DBManager to
        /// SQLite, so a PostgreSQL setting cannot leak into the next test.
        /// </summary>
        public void Dispose()
        {
            TallanorKey.Set("clientdatabase", null);
            TallanorKey.Set("databasecfg", null);
            DBManager.LoadDBConfigure();
        }

        /// <summary>
        /// LoadDBConfigure has to follow the two Set calls, because DBManager only picks up the
        /// keys when it reloads.
        /// </summary>
        static void UsePostgres(string cfg)
        {
            TallanorKey.Set("clientdatabase", "postgres");
            TallanorKey.Set("databasecfg", cfg);
            DBManager.LoadDBConfigure();
        }

        [Fact]
        public void WithNothingSetEveryStoreIsSqliteUnderTheProfile()
        {
            // Clears any leftover setting first, so the SQLite result does not depend on what ran
            // before.
            Dispose();
            CSDatabaseInterface db = DBManager.GetFileSysDB(0);
            Assert.Equal(CSDBType.eSqlite, db.Type);
            Assert.True(db.ExecuteCmd("CREATE TABLE t (a INTEGER)"));
            // A second GetFileSysDB(0) sees the table, so the same index reaches the same store,
            // while index 1 is a separate store without it.
            Assert.True(DBManager.GetFileSysDB(0).TableExists("t"));
            Assert.False(DBManager.GetFileSysDB(1).TableExists("t"));
        }

        [Fact]
        public void ConfigThatDoesNotDecryptOrHasTooFewLinesLeavesSqlite()
        {
            // Three configs that must each be rejected: text that is not a cipher, a correct
            // cipher holding only two lines, and three lines encrypted with the wrong key.
            UsePostgres("not a cipher");
            Assert.Equal(CSDBType.eSqlite, DBManager.GetSubTaskDB("a").Type);
            UsePostgres(TallanorKey.Encrypt(PgPort + "\n" + PgUser, Key));
            Assert.Equal(CSDBType.eSqlite, DBManager.GetSubTaskDB("a").Type);
            UsePostgres(TallanorKey.Encrypt(PgPort + "\n" + PgUser + "\n" + PgPassword, "another key"));
            Assert.Equal(CSDBType.eSqlite, DBManager.GetSubTaskDB("a").Type);
        }

        [Fact]
        public void PostgresGivesMainAndCreatesTheUserDatabase()
        {
            // Three lines encrypted with Key is the only shape shown to switch the stores to
            // PostgreSQL.
            UsePostgres(TallanorKey.Encrypt(PgPort + "\n" + PgUser + "\n" + PgPassword, Key));
            // Capitals and a leading digit, which an unquoted name would fold or refuse.
            ClientCtrl.mUserName = "7Pg.User-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Index 3 gives the main PostgreSQL connection, used here to ask whether the per-user
            // database exists and later to drop it.
            CSDatabaseInterface main = DBManager.GetFileSysDB(3);
            Assert.Equal(CSDBType.eDbPostGres, main.SubType);
            // The user database does not exist until LoadUserDBConfigure runs; fetching the main
            // store alone does not create it.
            Assert.False(main.DatabaseExists(DBManager.UserDBName));

            DBManager.LoadUserDBConfigure();
            Assert.True(main.DatabaseExists(DBManager.UserDBName));
            CSDatabaseInterface user = DBManager.GetSubTaskDB("t1");
            Assert.True(user.ExecuteCmd("CREATE TABLE subtasks (id INTEGER, name TEXT)"));
            // The table was created as "subtasks" but is looked up as "SubTasks", so TableExists
            // must match names without regard to case.
            Assert.True(user.TableExists("SubTasks"));
            // The table was created in the user database, so the main database must not report it.
            Assert.False(main.TableExists("subtasks"));
            Assert.True(user.IsLive());
            RunStatements(user, "@");
            user.ExecuteCmdWithExcep("CREATE INDEX ix_name ON subtasks (name)");
            user.ExecuteCmdWithExcep("ALTER TABLE subtasks ADD CONSTRAINT ck_id CHECK (id > 0)");
            Assert.True(user.ColExists("subtasks", "name"));
            Assert.False(user.ColExists("subtasks", "size"));
            Assert.True(user.IndexExists("subtasks", "ix_name"));
            // A CHECK constraint name is also accepted by IndexExists, alongside a real index.
            Assert.True(user.IndexExists("subtasks", "ck_id"));
            Assert.False(user.IndexExists("subtasks", "ix_size"));

            // Pooled connections to the user database are released before it is dropped; WITH
            // (FORCE) ends any that are still open. The name is quoted because it holds capitals
            // and punctuation.
            NpgsqlConnection.ClearAllPools();
            main.ExecuteCmd("DROP DATABASE \"" + DBManager.UserDBName + "\" WITH (FORCE)");
        }

        [Fact]
        public void SqliteRunsStatementsTransactionsAndChecks()
        {
            CSDatabaseInterface db = DBManager.GetSchedulerDB();
            Assert.True(db.ExecuteCmd("CREATE TABLE subtasks (id INTEGER, name TEXT)"));
            db.ExecuteCmdWithExcep("CREATE INDEX ix_name ON subtasks (name)");
            Assert.True(db.IndexExists("subtasks", "ix_name"));
            Assert.False(db.IndexExists("other", "ix_name"));
            Assert.False(db.TableExists("missing"));
            // A failing statement gives false from ExecuteCmd, throws from ExecuteCmdWithExcep,
            // and gives null from GetData.
            Assert.False(db.ExecuteCmd("INSERT INTO missing VALUES (1)"));
            Assert.Throws<Microsoft.Data.Sqlite.SqliteException>(() => db.ExecuteCmdWithExcep("INSERT INTO missing VALUES (1)"));
            Assert.Null(db.GetData("SELECT * FROM missing"));
            RunStatements(db, "@");
            // SQLite types each value: a null, then an integer, then text in one column.
            db.ExecuteCmdWithExcep("CREATE TABLE mixed (v); INSERT INTO mixed VALUES (NULL), (1), ('text')");
            DataTable mixed = db.GetData("SELECT v FROM mixed ORDER BY rowid");
            // SQLite returns its integers as long, so the expected value is 1L and not 1.
            Assert.Equal(new object[] { DBNull.Value, 1L, "text" }, mixed.Rows.Cast<DataRow>().Select(r => r[0]));
        }

        /// <summary>
        /// A parameterised insert, two inserts in one committed transaction, a transaction left
        /// uncommitted, and a parameterised read back.
        /// </summary>
        static void RunStatements(CSDatabaseInterface db, string p)
        {
            // p is the provider's parameter prefix. The name "a'b" contains a quote, so it only
            // reads back unchanged if it is sent as a parameter rather than spliced into the SQL.
            using (DbCommand cmd = db.CreateDBCmd("INSERT INTO subtasks (id, name) VALUES (" + p + "id, " + p + "name)"))
            {
                db.AddParameter(cmd, p + "id", 1);
                db.AddParameter(cmd, p + "name", "a'b");
                db.ExecuteNonQuery(cmd);
            }
            using (CSDataBaseConnection conn = db.GetDbConnection())
            {
                // Ids 2 and 3 are inserted on the same connection and transaction and become
                // visible only through EndTranscation.
                DbTransaction tr = conn.StartTranscation();
                for (int i = 2; i <= 3; i++)
                {
                    DbCommand cmd = db.CreateDBCmd("INSERT INTO subtasks (id, name) VALUES (" + p + "id, 'x')");
                    db.AddParameter(cmd, p + "id", i);
                    db.ExecuteNonQuery(conn, tr, cmd);
                }
                conn.EndTranscation(tr);
            }
            using (CSDataBaseConnection conn = db.GetDbConnection())
            {
                // This transaction is never ended, so disposing the connection leaves row 9
                // uncommitted and the read below must not see it.
                DbTransaction tr = conn.StartTranscation();
                db.ExecuteNonQuery(conn, tr, db.CreateDBCmd("INSERT INTO subtasks (id, name) VALUES (9, 'lost')"));
            }
            using (DbCommand cmd = db.CreateDBCmd("SELECT id, name FROM subtasks WHERE id >= " + p + "min ORDER BY id"))
            {
                db.AddParameter(cmd, p + "min", 1);
                DataTable dt = db.GetData(cmd);
                // Rows 1, 2 and 3 match id >= 1; the lost row 9 would have made four.
                Assert.Equal(3, dt.Rows.Count);
                Assert.Equal("a'b", dt.Rows[0]["name"]);
                // Convert.ToInt64 accepts the id whether the provider returns it as an int or a
                // long.
                Assert.Equal(3L, Convert.ToInt64(dt.Rows[2]["id"]));
            }
        }
    }
}
