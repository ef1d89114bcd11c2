namespace FTM.Data.DF.Sync
{
    using System;
    using System.IO;
    using Mono.Data.Sqlite;

    /// <summary>
    /// Opens and closes a tree's sync database, an SQLite file that holds the media table.
    /// </summary>
    public class SyncManager
    {
        private const string Schema =
            "CREATE TABLE IF NOT EXISTS Media (Id INTEGER PRIMARY KEY AUTOINCREMENT, FtmMediaId INTEGER, " +
            "AMTId TEXT, Status INTEGER NOT NULL, Path TEXT, DownloadUrl TEXT, LastAttemptDate INTEGER)";

        private readonly string databasePath;
        private DataProvider dataProvider;

        public SyncManager(string databasePath)
        {
            this.databasePath = databasePath;
        }

        public event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;

        /// <summary>
        /// Opens the file, creating it and its table when missing if createIfNotExists.
        /// </summary>
        public DataProvider Open(bool createIfNotExists)
        {
            if (!createIfNotExists && !File.Exists(databasePath))
                throw new FileNotFoundException("The sync database does not exist.", databasePath);
            var connection = new SqliteConnection("Data Source=" + databasePath);
            connection.Open();
            dataProvider = new DataProvider(connection, databasePath);
            dataProvider.Execute(Schema, command => command.ExecuteNonQuery());
            ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(true));
            return dataProvider;
        }

        /// <summary>
        /// Tells the listeners while the file can still be written, then closes it.
        /// </summary>
        public void Close()
        {
            if (dataProvider == null)
                return;
            ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(false));
            dataProvider.Close();
            dataProvider = null;
        }

        /// <summary>
        /// Tells whether the sync database was opened or closed.
        /// </summary>
        public class ConnectionChangedEventArgs : EventArgs
        {
            public ConnectionChangedEventArgs(bool isOpened)
            {
                IsOpened = isOpened;
            }

            public bool IsOpened { get; private set; }
        }
    }
}
