// Stand-in for the AMT server's media transfer: downloads fetch the URL they are given, and
// uploads copy the file into a local folder that plays the server's media store.
namespace FTM.Services
{
    using System;
    using System.IO;
    using System.Net;
    using System.Threading;
    using FTM.Shared;
    using FTM.Shared.Interfaces;

    /// <summary>
    /// Transfers media between this computer and a folder that stands for the AMT server.
    /// </summary>
    public class AmtTransferService : ITransferService
    {
        private readonly string mediaStoreDirectory;

        public AmtTransferService(string mediaStoreDirectory)
        {
            this.mediaStoreDirectory = mediaStoreDirectory;
        }

        public void DownloadFile(string url, string localFilePath, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using (var client = new WebClient())
            using (cancellationToken.Register(client.CancelAsync))
            {
                try
                {
                    client.DownloadFileTaskAsync(new Uri(url), localFilePath).GetAwaiter().GetResult();
                }
                catch
                {
                    // WebClient has already created the file: a failed download leaves none.
                    File.Delete(localFilePath);
                    throw;
                }
            }
        }

        /// <summary>
        /// Stores a copy of the file under a new AMT id; the watermark is not drawn.
        /// </summary>
        public Guid UploadFile(string localFilePath, IWatermarkOptions watermarkOptions)
        {
            var amtId = Guid.NewGuid();
            Directory.CreateDirectory(mediaStoreDirectory);
            File.Copy(localFilePath, Path.Combine(mediaStoreDirectory, amtId + Path.GetExtension(localFilePath)));
            return amtId;
        }
    }
}
