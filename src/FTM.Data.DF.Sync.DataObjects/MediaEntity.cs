namespace FTM.Data.DF.Sync.DataObjects
{
    using System;

    /// <summary>
    /// A media item stored in the sync database.
    /// </summary>
    public class MediaEntity
    {
        /// <summary>
        /// The item's row id in the sync database.
        /// </summary>
        public long Id { get; set; }

        public long? FtmMediaId { get; set; }

        public Guid? AMTId { get; set; }

        public MediaStatus Status { get; set; }

        public string Path { get; set; }

        public string DownloadUrl { get; set; }

        public DateTime? LastAttemptDate { get; set; }
    }
}
