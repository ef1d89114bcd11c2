namespace FTM.Data.DF.Sync.DataObjects
{
    /// <summary>
    /// Where a media item's transfer stands.
    /// </summary>
    public enum MediaStatus
    {
        Pending,
        Copying,
        Uploading,
        UploadError,
        Downloading,
        DownloadError,
        NotFound,
        Synchronized
    }
}
