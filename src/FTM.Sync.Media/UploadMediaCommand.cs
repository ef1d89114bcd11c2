namespace FTM.Sync.Media
{
    using FTM.Data.DF.Sync.DataObjects;
    using FTM.Shared;
    using FTM.Sync.Data;

    /// <summary>
    /// Uploads a media item's file; the item keeps Uploading with its new AMT id until it is filed.
    /// </summary>
    public class UploadMediaCommand : MediaCommand
    {
        private readonly IWatermarkOptions watermarkOptions;

        public UploadMediaCommand(MediaWorker worker, MediaEntity entity, MediaManager manager,
            IWatermarkOptions watermarkOptions) : base(worker, entity, manager)
        {
            this.watermarkOptions = watermarkOptions;
        }

        protected override MediaStatus FailedStatus
        {
            get { return MediaStatus.UploadError; }
        }

        protected override void Transfer()
        {
            Entity.AMTId = Worker.Upload(Entity.Path, watermarkOptions);
        }
    }
}
