namespace FTM.Shared.Interfaces
{
    using System;
    using System.Threading;
    using FTM.Shared;

    /// <summary>
    /// Moves media files between this computer and the AMT server.
    /// </summary>
    public interface ITransferService
    {
        /// <summary>
        /// Downloads the file at the URL into the local file.
        /// </summary>
        void DownloadFile(string url, string localFilePath, CancellationToken cancellationToken);

        /// <summary>
        /// Uploads the local file and returns its AMT id.
        /// </summary>
        Guid UploadFile(string localFilePath, IWatermarkOptions watermarkOptions);
    }
}
