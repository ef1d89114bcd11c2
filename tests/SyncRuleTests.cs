/*
 * Checks the media-state queries, the reset of stale states on opening, retries and when uploads
 * are filed, mostly on rows written straight into the sync database with Store and read back with
 * Query. Ids follow insertion order from 1, and the expected ids rely on this.
 */
namespace FTM.Sync.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using FTM.Data.DF.Sync.DataObjects;
    using FTM.Sync.Composite;
    using Xunit;

    /// <summary>
    /// The rules the jobs rest on: the media states, retries and finalizing uploads.
    /// </summary>
    public class SyncRuleTests : SyncTestBase
    {
        [Fact]
        public void MediaStatesAreQueriedAndStaleOnesCleared()
        {
            // Stored as ids 1 to 8 in this order; id 9 is the Uploading item with an AMT id.
            var statuses = new[]
            {
                MediaStatus.Pending, MediaStatus.Copying, MediaStatus.Uploading, MediaStatus.UploadError,
                MediaStatus.Downloading, MediaStatus.DownloadError, MediaStatus.NotFound, MediaStatus.Synchronized
            };
            foreach (var status in statuses)
                Store(1, status, false);
            Store(1, MediaStatus.Uploading, true);

            Query(manager =>
            {
                Assert.Equal(1, manager.CountDownloadingMedia());
                // Ids 3 and 9 are uploading, and only id 3 has no AMT id.
                Assert.Equal(2, manager.CountUploadingMedia());
                Assert.Equal(1, manager.CountUploadingMediaWithoutAMTId());
                Assert.Equal(9, manager.GetMediaItemsThatAreUploaded().Single().Id);
                Assert.Equal(MediaStatus.Synchronized, manager.GetMediaItemsToFinalize().Single().Status);
                Assert.Equal(new[] { MediaStatus.UploadError, MediaStatus.DownloadError, MediaStatus.NotFound },
                    manager.GetMediaItemsWithErrors().Select(entity => entity.Status).ToArray());
                // Pending, NotFound and Synchronized are not retried when retries are listed with
                // false.
                Assert.Equal(new[] { MediaStatus.Copying, MediaStatus.UploadError, MediaStatus.DownloadError },
                    manager.GetMediaItemsToRetry(false).Select(entity => entity.Status).ToArray());

                manager.ClearMediaStates();

                // Id 3 (Uploading, no AMT id) becomes UploadError, id 5 (Downloading) becomes
                // DownloadError, and id 9 keeps Uploading.
                Assert.Equal(new[] { MediaStatus.UploadError, MediaStatus.DownloadError, MediaStatus.Uploading },
                    new long[] { 3, 5, 9 }.Select(id => manager.GetMediaItemsToRetry(id).Status).ToArray());
                return 0;
            });
        }

        [Theory]
        [InlineData(false, MediaStatus.DownloadError)]
        [InlineData(true, MediaStatus.Downloading)]
        public void OpeningClearsStaleStatesUnlessTheDatabaseIsReadOnly(bool readOnly, MediaStatus expected)
        {
            // The manager is closed first so that Store writes a stale Downloading row, which the
            // reopened manager sees when it opens.
            Manager.Dispose();
            Store(1, MediaStatus.Downloading, false);

            Manager = Open(readOnly);

            Assert.Equal(expected, Query(manager => manager.GetMediaItemsToRetry(1).Status));
        }

        [Theory]
        [InlineData(1, 0, true)]
        [InlineData(24, 1, false)]
        [InlineData(25, 1, true)]
        public void UploadsAreFiledWhenNoneIsLeftUnfiledOrAChunkIsFull(int uploaded, int unfiled, bool filed)
        {
            // Uploaded items have AMT ids and unfiled ones have none: (1, 0) and (25, 1) file,
            // (24, 1) waits.
            Store(uploaded, MediaStatus.Uploading, true);
            Store(unfiled, MediaStatus.Uploading, false);
            Manager.FinalizeUploadMediaTask += (sender, e) => Record("file uploads");

            Manager.FinalizeUploadedMediaItem(null, Manager.DatabasePath);

            Assert.Equal(filed ? 1 : 0, Count("file uploads"));
        }

        [Fact]
        public void RetryMediaItems_SkipsAnItemWhoseStoredStatusChanged()
        {
            Manager.AddMediaToDownload(new List<MediaDownloadInfo> { Download("", "a.jpg", 1) });
            var failed = Manager.GetFailedMedia();
            // The stored status is changed behind the manager's back, so the list in failed is
            // stale.
            Query(manager =>
            {
                var stored = manager.GetMediaItemsToRetry(failed[0].Id);
                stored.Status = MediaStatus.Downloading;
                manager.UpdateMedia(stored);
                return 0;
            });

            Manager.RetryMediaItems(failed);

            // Still Downloading, so the retry skipped the item instead of acting on its stale
            // status.
            Assert.Equal(MediaStatus.Downloading, Query(manager => manager.GetMediaItemsToRetry(failed[0].Id).Status));
        }

        [Theory]
        [InlineData(MediaStatus.NotFound)]
        [InlineData(MediaStatus.UploadError)]
        public void RetryMediaItems_GoesOnPastAnItemNoLongerStored(MediaStatus goneStatus)
        {
            Store(1, goneStatus, false);
            Store(1, MediaStatus.Copying, true);
            var items = Query(manager => new List<MediaEntity> { manager.GetMediaItemsToRetry(1), manager.GetMediaItemsToRetry(2) });
            Query(manager =>
            {
                // Id 1 is deleted before the retry, but the list still holds it.
                manager.RemoveMediaItem(items[0]);
                return 0;
            });

            Manager.RetryMediaItems(items);

            // Id 2, which was Copying with an AMT id, moved on to Uploading, so the retry went
            // past the missing item.
            Assert.Equal(MediaStatus.Uploading, Query(manager => manager.GetMediaItemsToRetry(2).Status));
        }
    }
}
