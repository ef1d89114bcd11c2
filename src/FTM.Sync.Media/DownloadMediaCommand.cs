/*
 * Downloads one media item on behalf of the queue. The constructor rejects a blank URL right away.
 * Transfer, run by the base command's Execute, downloads through the worker and marks the item
 * Synchronized only if the download returns. If the download throws, that step is never reached
 * and the base command sets DownloadError.
 */
namespace FTM.Sync.Media
{
    using System;
    using System.Threading;
    using FTM.Data.DF.Sync.DataObjects;
    using FTM.Sync.Data;

    /// <summary>
    /// Downloads a media item into its local file.
    /// </summary>
    public class DownloadMediaCommand : MediaCommand
    {
        private readonly string url;
        private readonly string localFilePath;
        private readonly CancellationToken cancellationToken;

        /// <exception cref="ArgumentException">The item has no URL to download from.</exception>
        public DownloadMediaCommand(MediaWorker worker, MediaEntity entity, MediaManager manager, string url,
            string localFilePath, CancellationToken cancellationToken) : base(worker, entity, manager)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("The media has no download URL.", nameof(url));
            this.url = url;
            this.localFilePath = localFilePath;
            this.cancellationToken = cancellationToken;
        }

        protected override MediaStatus FailedStatus
        {
            get { return MediaStatus.DownloadError; }
        }

        protected override void Transfer()
        {
            Worker.Download(url, localFilePath, cancellationToken);
            // Synchronized rows are the ones GetMediaItemsToFinalize returns.
            Entity.Status = MediaStatus.Synchronized;
        }
    }
}
