namespace FTM.Sync.Media
{
    using System;
    using System.IO;
    using System.Threading;
    using FTM.Data.DF.Sync;
    using FTM.Shared;
    using FTM.Shared.Interfaces;
    using TaldaTor.Shared.Interfaces;

    /// <summary>
    /// Does one transfer through the transfer service, while the sync is available.
    /// </summary>
    public class MediaWorker
    {
        private readonly ITransferService transferService;
        private readonly Func<bool> isSyncAvailable;

        /// <remarks>A transfer needs neither the locator service nor the data provider.</remarks>
        public MediaWorker(ITransferService transferService, ILocatorService locatorService,
            Func<bool> isSyncAvailable, DataProvider dataProvider)
        {
            this.transferService = transferService;
            this.isSyncAvailable = isSyncAvailable;
        }

        /// <summary>
        /// Downloads the URL into the local file, creating its folder.
        /// </summary>
        public void Download(string url, string localFilePath, CancellationToken cancellationToken)
        {
            EnsureSyncAvailable();
            Directory.CreateDirectory(Path.GetDirectoryName(localFilePath));
            transferService.DownloadFile(url, localFilePath, cancellationToken);
        }

        /// <summary>
        /// Uploads the local file and returns its AMT id.
        /// </summary>
        public Guid Upload(string localFilePath, IWatermarkOptions watermarkOptions)
        {
            EnsureSyncAvailable();
            return transferService.UploadFile(localFilePath, watermarkOptions);
        }

        private void EnsureSyncAvailable()
        {
            if (!isSyncAvailable())
                throw new InvalidOperationException("The sync is not available.");
        }
    }
}
