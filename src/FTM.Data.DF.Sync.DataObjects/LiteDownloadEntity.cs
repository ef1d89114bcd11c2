namespace FTM.Data.DF.Sync.DataObjects
{
    using System;
    using FTM.Services;

    /// <summary>
    /// A media file to download, as it is handed to the sync database.
    /// </summary>
    public class LiteDownloadEntity
    {
        public Guid AmtId { get; set; }

        public string DownloadUrl { get; set; }

        public string Path { get; set; }

        public long FtmMediaId { get; set; }

        public Endpoint Endpoint { get; set; }
    }
}
