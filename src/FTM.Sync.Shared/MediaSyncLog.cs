namespace FTM.Sync.Shared
{
    using System;
    using System.IO;

    /// <summary>
    /// The media sync's log: one file a project, in FTM/MediaSync under the user's local
    /// application data.
    /// </summary>
    public static class MediaSyncLog
    {
        private static readonly object locker = new object();
        private static StreamWriter writer;

        /// <summary>
        /// Opens the project's log for appending; entries go there until Close.
        /// </summary>
        public static void CreateMediaSyncLog(Guid projectId)
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FTM", "MediaSync");
            Directory.CreateDirectory(directory);
            lock (locker)
            {
                writer?.Dispose();
                writer = new StreamWriter(Path.Combine(directory, projectId + ".log"), true) { AutoFlush = true };
            }
        }

        public static void AddLogEntry(string message)
        {
            lock (locker)
            {
                writer?.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, message);
            }
        }

        public static void AddLogEntry(Exception error, string message)
        {
            AddLogEntry(message + ": " + error);
        }

        public static void Close()
        {
            lock (locker)
            {
                writer?.Dispose();
                writer = null;
            }
        }
    }
}
