namespace FTM.Sync.Media
{
    using System;
    using FTM.Data.DF.Sync.DataObjects;
    using FTM.Sync.Data;
    using FTM.Sync.Shared;

    /// <summary>
    /// One media transfer on the queue: it stores how the transfer ended and hands the item to
    /// the manager's finalize callback.
    /// </summary>
    public abstract class MediaCommand
    {
        private readonly MediaManager manager;

        protected MediaCommand(MediaWorker worker, MediaEntity entity, MediaManager manager)
        {
            Worker = worker;
            Entity = entity;
            this.manager = manager;
        }

        protected MediaWorker Worker { get; private set; }

        protected MediaEntity Entity { get; private set; }

        /// <summary>
        /// The status the item gets when the transfer fails.
        /// </summary>
        protected abstract MediaStatus FailedStatus { get; }

        public void Execute()
        {
            try
            {
                Transfer();
            }
            catch (Exception error)
            {
                Entity.Status = FailedStatus;
                MediaSyncLog.AddLogEntry(error, "Media " + Entity.Id + " failed: " + Entity.Path);
            }

            manager.UpdateMedia(Entity);
            manager.FinalizeMediaItem(Entity);
        }

        /// <summary>
        /// Transfers the item and sets what it holds after a success.
        /// </summary>
        protected abstract void Transfer();
    }
}
