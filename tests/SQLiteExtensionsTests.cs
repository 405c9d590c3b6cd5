using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Autodesk.Revit.RS.Common.ClientServer.Helper.SQLite;
using Xunit;

namespace ClientServerHelperTests
{
    /// <summary>
    /// Tests for the SQLite retry extensions. A command blocked by another connection's write lock
    /// waits and then succeeds, while any other error is thrown at once without retries. Both tests
    /// use a database file in a test folder.
    /// </summary>
    public class SQLiteExtensionsTests
    {
        private readonly string mConnectionString = "Data Source=" + Path.Combine(TestFiles.NewFolder(), "test.db");

        private SQLiteConnection Open()
        {
            SQLiteConnection connection = new SQLiteConnection(mConnectionString);
            connection.Open();
            return connection;
        }

        private static SQLiteCommand Command(SQLiteConnection connection, string sql)
        {
            SQLiteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = 0;
            return command;
        }

        [Fact]
        public void ACommandWaitsWhileAnotherConnectionHoldsTheWriteLock()
        {
            // Two connections to one file are needed: one holds the write lock while the other
            // tries to write.
            using (SQLiteConnection waiting = Open())
            using (SQLiteConnection holding = Open())
            {
                Command(waiting, "CREATE TABLE t (a INTEGER)").ExecuteNonQueryWithRetry();
                // The open transaction plus the insert give the holding connection a pending write
                // that blocks other writers.
                SQLiteTransaction transaction = holding.BeginTransactionWithRetry();
                Command(holding, "INSERT INTO t VALUES (1)").ExecuteNonQueryWithRetry();
                Stopwatch watch = Stopwatch.StartNew();
                // The commit on a background thread releases the lock about 600 ms later, while
                // the main thread is blocked in the insert below.
                Thread release = new Thread(() => { Thread.Sleep(600); transaction.CommitWithRetry(); });
                release.Start();

                // The insert keeps running into the lock and must go on retrying until the commit
                // releases it.
                int inserted = Command(waiting, "INSERT INTO t VALUES (2)").ExecuteNonQueryWithRetry();
                release.Join();

                Assert.Equal(1, inserted);
                // The 500 ms bound leaves a margin below the 600 ms sleep for timer jitter.
                // Passing the elapsed time as the message shows the actual wait on failure.
                Assert.True(watch.ElapsedMilliseconds >= 500, watch.ElapsedMilliseconds.ToString());
                using (SQLiteDataReader reader = Command(waiting, "SELECT COUNT(*) FROM t").ExecuteReaderWithRetry())
                {
                    Assert.True(reader.Read());
                    // The count of 2 shows that both the committed row and the retried insert
                    // reached the table.
                    Assert.Equal(2L, reader.GetInt64(0));
                }
            }
        }
    
        [Fact]
        public void AnErrorOtherThanBusyIsThrownAtOnce()
        {
            using (SQLiteConnection connection = Open())
            {
                Stopwatch watch = Stopwatch.StartNew();

                // A missing table is a plain error, not a busy error.
                SQLiteException error = Assert.Throws<SQLiteException>(() => Command(connection, "SELECT * FROM missing").ExecuteReaderWithRetry(System.Data.CommandBehavior.SingleRow));

                Assert.Equal(SQLiteErrorCode.Error, error.ResultCode);
                // Finishing within 200 ms shows no retry delay was spent before the exception was
                // thrown.
                Assert.True(watch.ElapsedMilliseconds < 200, watch.ElapsedMilliseconds.ToString());
            }
        }
    }
}
