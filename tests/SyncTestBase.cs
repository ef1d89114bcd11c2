namespace FTM.Sync.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using FTM.Data.DF.Sync.DataObjects;
    using FTM.Services;
    using FTM.Shared;
    using FTM.Sync.Composite;
    using FTM.Sync.Data;
    using WebServiceProxies;
    using Xunit;
    using SyncManager = FTM.Sync.Composite.SyncManager;

    /// <summary>
    /// Joins SyncManager as the program does: a new tree in a temporary folder, the AMT transfer
    /// stand-in, the sync database opened, signed in, and the tree's state reported.
    /// </summary>
    public abstract class SyncTestBase : IDisposable
    {
        protected static readonly DateTime LastSync = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private readonly List<string> events = new List<string>();
        private readonly AutoResetEvent recorded = new AutoResetEvent(false);

        protected SyncTestBase()
        {
            Folder = Path.Combine(Path.GetTempPath(), "ftm-sync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            TreePath = Path.Combine(Folder, "Family.ftm");
            StoreFolder = Path.Combine(Folder, "AMT store");
            Manager = Open();
        }

        protected string Folder { get; private set; }

        protected string TreePath { get; private set; }

        protected string StoreFolder { get; private set; }

        protected SyncManager Manager { get; set; }

        protected string MediaFolder
        {
            get { return Path.Combine(Folder, "Family Media"); }
        }

        /// <summary>
        /// A new SyncManager on the tree, opened, then signed in.
        /// </summary>
        protected SyncManager Open(bool readOnly = false)
        {
            FTMSecurity.IsLoggedIn = false;
            var manager = new SyncManager(new AmtTransferService(StoreFolder), null);
            manager.SetDatabaseIsReadOnly(readOnly);
            manager.Initialize(TreePath, Guid.NewGuid());
            FTMSecurity.IsLoggedIn = true;
            manager.OnTreeChanged(new FtmSyncState { TreeName = "Family", LastSync = LastSync });
            return manager;
        }

        /// <summary>
        /// Writes a source file and returns its path.
        /// </summary>
        protected string Source(string name, string text = "media")
        {
            var path = SourcePath(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        protected string SourcePath(string name)
        {
            return Path.Combine(Folder, "sources", name);
        }

        protected static MediaDownloadInfo Download(string url, string localFilePath, long ftmMediaId)
        {
            return new MediaDownloadInfo { DownloadUrl = url, LocalFilePath = localFilePath, FtmMediaId = ftmMediaId };
        }

        /// <summary>
        /// Downloads a source that is not there yet, and waits until it has failed.
        /// </summary>
        protected void FailOneDownload(string name)
        {
            Manager.SyncMediaItemDownloaded += (sender, e) => Record("downloaded " + e.Data.Item3);
            Manager.AllSyncMediaCompleted += (sender, e) => Record("completed");
            Manager.AddMediaToDownload(new List<MediaDownloadInfo> { Download(new Uri(SourcePath(name)).AbsoluteUri, name, 1) });
            WaitUntil(() => Count("completed") == 1);
            Assert.Equal(MediaStatus.DownloadError, Manager.GetFailedMedia().Single().Status);
        }

        /// <summary>
        /// Reads or writes the tree's sync database through a connection of its own.
        /// </summary>
        protected T Query<T>(Func<MediaManager, T> query)
        {
            var database = new FTM.Data.DF.Sync.SyncManager(Manager.DatabasePath);
            try
            {
                return query(new MediaManager(database.Open(false)));
            }
            finally
            {
                database.Close();
            }
        }

        /// <summary>
        /// Stores items with the status and, if withAmtId, an AMT id.
        /// </summary>
        protected void Store(int count, MediaStatus status, bool withAmtId)
        {
            Query(manager =>
            {
                var items = Enumerable.Range(0, count).Select(i => new LiteUploadEntity
                {
                    Path = "stored.jpg",
                    AmtId = withAmtId ? Guid.NewGuid() : Guid.Empty
                });
                foreach (var entity in manager.BulkInsertMediaToUpload(items.ToList(), false))
                {
                    entity.Status = status;
                    manager.UpdateMedia(entity);
                }

                return count;
            });
        }

        protected void Record(string name)
        {
            lock (events)
            {
                events.Add(name);
            }

            recorded.Set();
        }

        protected int Count(string name)
        {
            lock (events)
            {
                return events.Count(recordedName => recordedName == name);
            }
        }

        protected string Last()
        {
            lock (events)
            {
                return events.LastOrDefault();
            }
        }

        /// <summary>
        /// Waits on the recorded events until the condition holds, failing after a bounded time.
        /// </summary>
        protected void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow + Timeout;
            while (!condition())
            {
                var left = deadline - DateTime.UtcNow;
                Assert.True(left > TimeSpan.Zero && recorded.WaitOne(left), "timed out");
            }
        }

        public void Dispose()
        {
            Manager.Dispose();
            FTMSecurity.IsLoggedIn = false;
            Directory.Delete(Folder, true);
        }
    }
}
