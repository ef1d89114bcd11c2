/*
 * Each test drives one job through the SyncManager that SyncTestBase opens and signs in, and hears
 * its results through event handlers that call Record. Work runs off the test thread, so a test
 * waits with WaitUntil on the recorded names before it asserts. It then checks the files on disk,
 * the manager's own queries, or the sync database read through Query. The retry tests share a
 * setup: FailOneDownload leaves one DownloadError item with id 1, the source is written
 * afterwards, and AssertDownloaded waits until that retry has succeeded.
 */
namespace FTM.Sync.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using FTM.Connectivity;
    using FTM.Data.DF.Sync.DataObjects;
    using FTM.Services;
    using FTM.Shared;
    using FTM.Shared.Interfaces;
    using FTM.Sync.Composite;
    using WebServiceProxies;
    using Xunit;

    /// <summary>
    /// One test a job, through SyncManager as the program joins it.
    /// </summary>
    public class SyncManagerJobTests : SyncTestBase
    {
        [Fact]
        public void AddMediaToDownload_PutsEachFileInPlaceAndDropsItsEntry()
        {
            // e.Data is recorded as it prints, so it reads as "(tree, id, path)", for example
            // "(Family, 12, …\elsewhere\b.jpg)".
            Manager.SyncMediaItemDownloaded += (sender, e) => Record("downloaded " + e.Data);
            Manager.SyncMediaDownloadProgress += (sender, e) => Record("left " + e.Data.Item1);
            Manager.AllSyncMediaCompleted += (sender, e) => Record("completed");
            // A relative name such as "a.jpg" is expected to land in "Family Media", the folder
            // beside Family.ftm.
            var inMediaFolder = Path.Combine(MediaFolder, "a.jpg");
            // A rooted path is expected to be used unchanged, outside the media folder.
            var rooted = Path.Combine(Folder, "elsewhere", "b.jpg");

            Manager.AddMediaToDownload(new List<MediaDownloadInfo>
            {
                Download(new Uri(Source("a.jpg", "first")).AbsoluteUri, "a.jpg", 11),
                Download(new Uri(Source("b.jpg", "second")).AbsoluteUri, rooted, 12)
            });

            // Both conditions are needed: the downloaded event for id 12 and a last recorded event
            // of "completed".
            WaitUntil(() => Count("downloaded (Family, 12, " + rooted + ")") == 1 && Last() == "completed");
            Assert.Equal(1, Count("downloaded (Family, 11, " + inMediaFolder + ")"));
            // Progress reports the number of files left, so it reaches 0 at least once.
            Assert.True(Count("left 0") >= 1);
            Assert.Equal("first", File.ReadAllText(inMediaFolder));
            Assert.Equal("second", File.ReadAllText(rooted));
            // The file's write time is set to the LastSync that Open reported through
            // OnTreeChanged.
            Assert.Equal(LastSync, File.GetLastWriteTimeUtc(inMediaFolder));
            // Once both entries are dropped, nothing is left to finalize and nothing is still
            // downloading.
            Assert.Equal(0, Query(manager => manager.GetMediaItemsToFinalize().Count + manager.CountDownloadingMedia()));
        }

        [Fact]
        public void AddMediaToUpload_StoresEachAmtIdAndAsksToFileThem()
        {
            Manager.FinalizeUploadMediaTask += (sender, e) => Record("file uploads");
            Manager.AllSyncMediaCompleted += (sender, e) => Record("completed");
            var transferService = new WatermarkRecorder(StoreFolder);
            var uploads = new[] { Source("a.jpg"), Source("b.png") }
                .Select((path, i) => new MediaUploadInfo { LocalFilePath = path, FtmMediaId = i + 11, WatermarkOptions = new Watermark() }).ToList();

#pragma warning disable CS0618 // the program still uploads through it
            Manager.AddMediaToUpload(uploads, transferService);
#pragma warning restore CS0618

            // The test must wait until both items are stored as uploaded as well as until
            // "completed" is recorded.
            WaitUntil(() => Last() == "completed" && Query(manager => manager.GetMediaItemsThatAreUploaded().Count) == 2);
            Assert.True(Count("file uploads") >= 1);
            // AmtTransferService names each stored copy as its AMT id plus the source's extension.
            var stored = Directory.GetFiles(StoreFolder).Select(Path.GetFileName).OrderBy(name => name);
            var amtIds = Query(manager => manager.GetMediaItemsThatAreUploaded())
                .Select(entity => entity.AMTId + Path.GetExtension(entity.Path)).OrderBy(name => name);
            // Each stored file name equals an entity's AMT id plus the extension of its path, so
            // every id kept in the database names a copy in the store.
            Assert.Equal(stored, amtIds);
            // The options object the caller gave must reach the transfer service as the same
            // instance.
            Assert.All(uploads, upload => Assert.Same(upload.WatermarkOptions, transferService.Watermarks[upload.LocalFilePath]));
        }

        [Fact]
        public void GetFailedMedia_ListsMediaWithoutUrlAsNotFoundAndMissingSourcesAsDownloadError()
        {
            Manager.AllSyncMediaCompleted += (sender, e) => Record("completed");
            // This file URI points at a source that is never written, so the download fails.
            var missing = new Uri(SourcePath("missing.jpg")).AbsoluteUri;

            // The empty URL gives id 1, which is expected as NotFound; the missing source gives id
            // 2, expected as DownloadError.
            Manager.AddMediaToDownload(new List<MediaDownloadInfo> { Download("", "a.jpg", 1), Download(missing, "b.jpg", 2) });

            WaitUntil(() => Count("completed") == 1);
            var failed = Manager.GetFailedMedia().Select(entity => Tuple.Create(entity.FtmMediaId, entity.Status, entity.DownloadUrl));
            Assert.Equal(new[]
            {
                Tuple.Create((long?)1, MediaStatus.NotFound, ""),
                Tuple.Create((long?)2, MediaStatus.DownloadError, missing)
            }, failed);
        }

        [Fact]
        public void RetryMediaItems_DownloadsTheChosenFailedMedia()
        {
            FailOneDownload("late.jpg");
            Source("late.jpg");

            // Retrying every failed item, here only id 1, now that its source exists.
            Manager.RetryMediaItems(Manager.GetFailedMedia());

            AssertDownloaded("late.jpg");
        }

        [Fact]
        public void UserLogIn_RetriesUnfinishedMedia()
        {
            FailOneDownload("late.jpg");
            Source("late.jpg");

            // Signing in is expected to retry unfinished items without being given a list.
            Manager.UserLogIn(this, EventArgs.Empty);

            AssertDownloaded("late.jpg");
        }

        [Fact]
        public void RemoveMediaItems_AndHandleMediaDeleted_RemoveByTheTreesMediaId()
        {
            // With empty URLs all three items end NotFound and stay in the failed list.
            Manager.AddMediaToDownload(new List<MediaDownloadInfo> { Download("", "a.jpg", 7), Download("", "b.jpg", 8), Download("", "c.jpg", 9) });

            // Id 8 is removed through the tree's media-deleted event and id 9 directly, which
            // leaves only 7.
            Manager.HandleMediaDeleted(this, new MediaEventArgs(new[] { new MediaItem { ID = 8 } }));
            Manager.RemoveMediaItems(new[] { 9 });

            Assert.Equal(new long?[] { 7 }, Manager.GetFailedMedia().Select(entity => entity.FtmMediaId));
        }

        [Fact]
        public void OnConnectivityChanged_StopsWhileOfflineAndRetriesOnceConnected()
        {
            FailOneDownload("late.jpg");

            Manager.OnConnectivityChanged(this, new ConnectionStateChangedEventArgs(ConnectionState.Disconnected));
            Assert.False(Manager.IsSyncAvailable);
            // The source is written while offline, so only the retry after reconnecting can
            // succeed.
            Source("late.jpg");
            Manager.OnConnectivityChanged(this, new ConnectionStateChangedEventArgs(ConnectionState.Connected));

            Assert.True(Manager.IsSyncAvailable);
            AssertDownloaded("late.jpg");
        }

        [Fact]
        public void CloseDatabase_KeepsTheItemsForTheNextOpen()
        {
            Assert.True(File.Exists(Manager.DatabasePath));
            Manager.AddMediaToDownload(new List<MediaDownloadInfo> { Download("", "a.jpg", 1) });

            // After CloseDatabase the manager reports sync as unavailable until Initialize runs
            // again.
            Manager.CloseDatabase();
            Assert.False(Manager.IsSyncAvailable);
            // A new project id on the same tree path opens the same database, so the NotFound item
            // is still there.
            Manager.Initialize(TreePath, Guid.NewGuid());

            Assert.True(Manager.IsSyncAvailable);
            Assert.Equal(MediaStatus.NotFound, Manager.GetFailedMedia().Single().Status);
        }

        [Fact]
        public void SyncStateIsRelayed()
        {
            var status = new FtmSyncStatus();
            var state = new FtmSyncState { TreeName = "Other" };
            var started = new FtmSyncState();
            // The first handler checks that the status object is passed on as the same instance.
            Manager.SyncStatusChanged += (sender, e) => Assert.Same(status, e.Data);
            Manager.SyncStatusChanged += (sender, e) => Record("status");
            Manager.OnlineChanged += (sender, e) => Record("online " + e.Data.TreeName);
            Manager.AllSyncMediaCompleted += (sender, e) => Record("completed");

            Manager.OnStatusChanged(status);
            // OnTreeChanged is expected to raise OnlineChanged with the tree's state, which Record
            // logs as "online Other".
            Manager.OnTreeChanged(state);
            Assert.Same(state, Manager.GetCurrentState());
            Manager.OnSyncStarted(started);
            Assert.Same(started, Manager.GetCurrentState());
            // An upload progress of 0 files left is expected to raise AllSyncMediaCompleted.
            Manager.RaiseSyncMediaUploadProgress(0);

            Assert.Equal(1, Count("status"));
            Assert.Equal(1, Count("online Other"));
            Assert.Equal(1, Count("completed"));
        }

        /// <summary>
        /// Works only after FailOneDownload, whose handler records "downloaded " plus the item's
        /// path.
        /// </summary>
        private void AssertDownloaded(string name)
        {
            var path = Path.Combine(MediaFolder, name);
            WaitUntil(() => Count("downloaded " + path) == 1);
            Assert.Equal("media", File.ReadAllText(path));
            Assert.Empty(Manager.GetFailedMedia());
        }

        /// <summary>
        /// The AMT transfer stand-in, keeping the watermark options each file was uploaded with.
        /// </summary>
        private sealed class WatermarkRecorder : ITransferService
        {
            private readonly AmtTransferService transferService;

            public WatermarkRecorder(string mediaStoreDirectory)
            {
                transferService = new AmtTransferService(mediaStoreDirectory);
                Watermarks = new Dictionary<string, IWatermarkOptions>();
            }

            public Dictionary<string, IWatermarkOptions> Watermarks { get; private set; }

            public void DownloadFile(string url, string localFilePath, CancellationToken cancellationToken)
            {
                // The upload test never downloads through this wrapper.
                throw new NotSupportedException();
            }

            public Guid UploadFile(string localFilePath, IWatermarkOptions watermarkOptions)
            {
                // Keyed by local path, so a second upload of the same file keeps only the latest
                // options.
                Watermarks[localFilePath] = watermarkOptions;
                return transferService.UploadFile(localFilePath, watermarkOptions);
            }
        }

        /// <summary>
        /// Carries no data; it is compared only by reference.
        /// </summary>
        private sealed class Watermark : IWatermarkOptions
        {
        }
    }
}
