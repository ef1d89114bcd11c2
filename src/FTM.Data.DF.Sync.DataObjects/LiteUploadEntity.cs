namespace FTM.Data.DF.Sync.DataObjects
{
    using System;

    /// <summary>
    /// A media file to upload, as it is handed to the sync database.
    /// </summary>
    public class LiteUploadEntity
    {
        public Guid AmtId { get; set; }

        public string Path { get; set; }

        public long FtmMediaId { get; set; }
    }
}
