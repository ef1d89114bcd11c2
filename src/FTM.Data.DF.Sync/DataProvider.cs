namespace FTM.Data.DF.Sync
{
    using System;
    using Mono.Data.Sqlite;

    /// <summary>
    /// Reaches a tree's open sync database, one command at a time, from any thread.
    /// </summary>
    public class DataProvider
    {
        private readonly object locker = new object();
        private SqliteConnection connection;

        internal DataProvider(SqliteConnection connection, string databasePath)
        {
            this.connection = connection;
            DatabasePath = databasePath;
        }

        public string DatabasePath { get; private set; }

        public bool IsDataAvailable
        {
            get { lock (locker) { return connection != null; } }
        }

        /// <summary>
        /// Runs the SQL with its values bound as @p0, @p1, ... and returns what run reads of it.
        /// </summary>
        public T Execute<T>(string sql, Func<SqliteCommand, T> run, params object[] values)
        {
            lock (locker)
            {
                if (connection == null)
                    throw new InvalidOperationException("The sync database is closed.");
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    for (int i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                    return run(command);
                }
            }
        }

        internal void Close()
        {
            lock (locker)
            {
                connection?.Dispose();
                connection = null;
            }
        }
    }
}
