/*
 * Runs background download and upload of media files for a synced tree on top of the base sync
 * manager. It owns one MediaQueue of transfer commands, which it builds only when the database is
 * open, the machine is online and the base is initialized, and which it disposes when the database
 * closes, connectivity drops or a new sync starts. Each item is first stored through MediaManager,
 * then re-read under _mediaLocker, so only items whose stored status still allows it are marked
 * Downloading or Uploading and queued. Retries run on a pool thread. Login, reconnection, the end
 * of a sync or a five-second timer can start them. The finalize callbacks count what remains,
 * raise progress and completion events, and the fields publishProgress and _totalMediaCount are
 * shared by every path.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using FTM.Shared.Interfaces;
using FTM.Data.DF.Sync;
using FTM.Data.DF.Sync.DataObjects;
using System.Collections.Generic;
using FTM.Services;
using FTM.Sync.Data;
using TaldaTor.Shared.Interfaces;
using FTM.Shared;
using FTM.Sync.Media;
using FTM.Sync.Shared;
using WebServiceProxies;

namespace FTM.Sync.Composite
{
    /// <summary>
    /// Composite-layer sync manager that adds media queuing, retry and progress reporting to the
    /// base manager and publishes state changes through the event broker.
    /// </summary>
    public class SyncManager : FTM.Sync.Manager.SyncManager, FTM.Shared.Services.ISyncService, IDisposable
    {
        /// <summary>
        /// Static, so the upload and download finalize callbacks of every instance run one at a
        /// time and their counts and events never interleave.
        /// </summary>
        private static readonly object lockObject = new object();
        /// <summary>
        /// Gates progress events. The adding and retry methods set it to false while they enqueue
        /// and back to true afterwards, so callbacks fired in that window report nothing.
        /// CloseDatabase also clears it.
        /// </summary>
        private bool publishProgress = false;
        private ITransferService transferService;
        private ILocatorService locatorService;
        /// <summary>
        /// Serves two purposes: the number of uploaded items that triggers a finalize pass before
        /// all uploads finish, and the interval of remaining downloads at which the media sync log
        /// is reopened.
        /// </summary>
        private const int UploadChunkSize = 25;

        /// <summary>
        /// Denominator of every progress tuple. Add calls grow it, retries raise or replace it, and
        /// it returns to zero when a finalize callback finds nothing left.
        /// </summary>
        private int _totalMediaCount;
        /// <summary>
        /// When true, OpenDatabase leaves the stored media states as they are.
        /// </summary>
        private bool _isDbReadOnly;
        private Timer _timer;
        private FtmSyncProject _mediaUploadProject;
        private bool _syncIsInProgress;
        private object mediaQueueLocker = new object();
        private MediaQueue mediaQueue;        
        /// <summary>
        /// Unix epoch. A LastSync equal to it counts as never synced, and the current time is used
        /// instead.
        /// </summary>
        private DateTime _minValue = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Held while an item's stored status is re-read and changed, so two overlapping paths
        /// cannot both queue the same item.
        /// </summary>
        private readonly object _mediaLocker = new object();
        /// <summary>
        /// Together with _lastPrepareAttempt this throttles upload finalize passes to one per 60
        /// seconds while this flag is false.
        /// </summary>
        private bool _firstMediaProjectUploadPass = true;
        private DateTime _lastPrepareAttempt = DateTime.Now;

        #region Constructors

        /// <summary>
        /// Leaves both services null. They can be set later through TransferService and
        /// LocatorService, which the download and retry workers are built from.
        /// </summary>
        public SyncManager() : base(false)
        {            
        }

        /// <summary>
        /// These services are handed to every MediaWorker created for a queued command.
        /// </summary>
        public SyncManager(ITransferService transferService, ILocatorService locatorService) : base(false)
        {
            this.transferService = transferService;
            this.locatorService = locatorService;
        }


        #endregion

        #region Events
        /// <summary>
        /// Raised when a finalize callback or RaiseSyncMediaUploadProgress finds no items
        /// remaining.
        /// </summary>
        public event EventHandler<EventArgs> AllSyncMediaCompleted;
        /// <summary>
        /// Payload is (remaining items, _totalMediaCount).
        /// </summary>
        public event EventHandler<EventArgs<Tuple<int, int>>> SyncMediaUploadProgress;
        /// <summary>
        /// Payload is (remaining downloads, _totalMediaCount). An aborted download reports (0,
        /// total).
        /// </summary>
        public event EventHandler<EventArgs<Tuple<int, int>>> SyncMediaDownloadProgress;
        /// <summary>
        /// Payload is (tree name, media id, local file path) for each downloaded file whose record
        /// is removed.
        /// </summary>
        public event EventHandler<EventArgs<Tuple<string, long?, string>>> SyncMediaItemDownloaded;

        /// <summary>
        /// Published globally under this topic, so subscribers anywhere in the application receive
        /// tree state changes raised by OnTreeChanged.
        /// </summary>
        [Microsoft.Practices.CompositeUI.EventBroker.EventPublication("SyncOnlineChanged", Microsoft.Practices.CompositeUI.EventBroker.PublicationScope.Global)]
        public event EventHandler<EventArgs<FtmSyncState>> OnlineChanged;

        [Microsoft.Practices.CompositeUI.EventBroker.EventPublication("SyncStatusChanged", Microsoft.Practices.CompositeUI.EventBroker.PublicationScope.Global)]
        public event EventHandler<EventArgs<FtmSyncStatus>> SyncStatusChanged;

        [Microsoft.Practices.CompositeUI.EventBroker.EventPublication("FinalizeUploadMediaTask", Microsoft.Practices.CompositeUI.EventBroker.PublicationScope.Global)]
        public event EventHandler<EventArgs> FinalizeUploadMediaTask;

        /// <summary>
        /// Runs on the UI thread. Each deleted media ID is cast to int and its transfer record
        /// removed.
        /// </summary>
        [Microsoft.Practices.CompositeUI.EventBroker.EventSubscription("MediaDeleted", Microsoft.Practices.CompositeUI.EventBroker.ThreadOption.UserInterface)]
        public void HandleMediaDeleted(object sender, MediaEventArgs e)
        {
            var ids = e.Media.Select(id => (int)id.ID);            
            RemoveMediaItems(ids.ToList());
        }

        #endregion

        /// <summary>
        /// Cancels running commands through the old queue's token, disposes that queue and builds a
        /// new one. ignoreSyncInProgress is passed because the sync flag may already be set and
        /// would otherwise block the new queue.
        /// </summary>
        public override void OnSyncStarted(FtmSyncState state)
        {
            mediaQueue?.CancelationSource?.Cancel();
            StopAndRemoveMediaQueue();
            SetupMediaQueue(true);

            base.OnSyncStarted(state);
        }

        /// <summary>
        /// An opened connection restarts the retry timer. A closed one sets databaseClosing first,
        /// so the enqueue loops stop, and then drops the queue and resets stored states.
        /// </summary>
        protected override void OnConnectionChanged(object sender, FTM.Data.DF.Sync.SyncManager.ConnectionChangedEventArgs eventArgs)
        {
            if (eventArgs.IsOpened)
            {
                RecreateRetryTimer();
            }
            else
            {
                databaseClosing = true;
                StopAndRemoveMediaQueue();
                ClearMediaStates();
            }
        }

        /// <summary>
        /// Removes each ID with its own call. An empty sequence does nothing.
        /// </summary>
        public void RemoveMediaItems(IEnumerable<int> ftmId)
        {
            var mediaManager = new MediaManager(dataProvider);
            foreach (var id in ftmId)
            {
                mediaManager.RemoveMediaItem(id);
            }
        }

        public ITransferService TransferService
        {
            get { return transferService; }
            set { transferService = value; }
        }

        public ILocatorService LocatorService
        {
            get { return locatorService; }
            set { locatorService = value; }
        }

        /// <summary>
        /// Holds the last list given to AddMediaToUpload. Retries look items up in it by FtmMediaId
        /// to recover watermark options. It is null until that call, and then the options passed
        /// are null.
        /// </summary>
        private List<MediaUploadInfo> MediaUploadInfos { get; set; }

        /// <summary>
        /// The broker event is raised before the base handling runs.
        /// </summary>
        public override void OnStatusChanged(FtmSyncStatus status)
        {
            SyncStatusChanged.Raise(this, new EventArgs<FtmSyncStatus>(status));
            base.OnStatusChanged(status);
        }

        /// <summary>
        /// Broker subscribers hear of the change before the base handling runs.
        /// </summary>
        public override void OnTreeChanged(FtmSyncState state)
        {
            OnlineChanged.Raise(this, new EventArgs<FtmSyncState>(state));
            base.OnTreeChanged(state);
        }

        /// <summary>
        /// The empty override means the base handling for this notification does not run.
        /// </summary>
        public override void OnFtmRestartRequired(string msg)
        {

        }

        /// <summary>
        /// The order matters: progress and the closing flag are set first so loops and callbacks
        /// see them, then the queue is disposed, then the base closes the database.
        /// </summary>
        public override void CloseDatabase()
        {
            publishProgress = false;
            databaseClosing = true;
            StopAndRemoveMediaQueue();
            base.CloseDatabase();

        }

        /// <summary>
        /// After the base opens the database, stored media states are reset unless
        /// SetDatabaseIsReadOnly(true) was called.
        /// </summary>
        protected override void OpenDatabase(FTM.Data.DF.Sync.SyncManager syncManager, Guid projectId, bool createIfNotExists = true)
        {
            base.OpenDatabase(syncManager, projectId, createIfNotExists);
            if (!_isDbReadOnly)
                ClearMediaStates();
        }

        /// <summary>
        /// Calling it with no argument sets the flag back to writable.
        /// </summary>
        public void SetDatabaseIsReadOnly(bool isReadOnly = false)
        {
            _isDbReadOnly = isReadOnly;
        }

        /// <summary>
        /// Double-checked locking. The outer test skips the lock when there is no queue, and the
        /// inner test makes sure only one caller clears, disposes and nulls it.
        /// </summary>
        private void StopAndRemoveMediaQueue()
        {
            if (mediaQueue != null)
            {
                lock (mediaQueueLocker)
                {
                    if (mediaQueue != null)
                    {
                        mediaQueue.ClearQueue();
                        mediaQueue.Dispose();
                        mediaQueue = null;
                    }
                }
            }
        }

        /// <summary>
        /// Resets stored states, then reports zero remaining against the total so listeners show
        /// that downloading stopped.
        /// </summary>
        private void OnAbortMediaDownloading()
        {
            ClearMediaStates();
            if ((SyncMediaDownloadProgress != null) && publishProgress)
                SyncMediaDownloadProgress(this, new EventArgs<Tuple<int, int>>(Tuple.Create(0, _totalMediaCount)));
        }

        /// <summary>
        /// On connection, workingOffline is cleared first because SetupMediaQueue refuses to build
        /// a queue while offline. Any other state sets offline, drops the queue and reports the
        /// aborted download.
        /// </summary>
        [Microsoft.Practices.CompositeUI.EventBroker.EventSubscription("ConnectivityChanged", Microsoft.Practices.CompositeUI.EventBroker.ThreadOption.UserInterface)]
        public void OnConnectivityChanged(object sender, FTM.Connectivity.ConnectionStateChangedEventArgs e)
        {
            if (e.CurrentState == FTM.Connectivity.ConnectionState.Connected)
            {
                workingOffline = false;
                if (mediaQueue == null)
                {
                    SetupMediaQueue();
                }

                RetryUnfinishedItems();
            }
            else
            {
                workingOffline = true;
                StopAndRemoveMediaQueue();
                OnAbortMediaDownloading();
            }
        }

        /// <summary>
        /// The conditions are checked outside the lock and again inside it, so concurrent callers
        /// create at most one queue. The log is created on every call, even when no queue is built.
        /// </summary>
        private void SetupMediaQueue(bool ignoreSyncInProgress = false)
        {
            if (!databaseClosing && !workingOffline && isInitialized && (mediaQueue == null))
            {
                if (ignoreSyncInProgress || !SyncIsInProgress)
                {
                    lock (mediaQueueLocker)
                    {
                        if (!databaseClosing && !workingOffline && isInitialized && (mediaQueue == null))
                        {
                            if (ignoreSyncInProgress || !SyncIsInProgress)
                            {
                                mediaQueue = new MediaQueue();
                            }
                        }
                    }
                }
            }
            
            MediaSyncLog.CreateMediaSyncLog(ftmProjectId);
        }
       
        /// <summary>
        /// Blocks the caller, polling every 250 ms, until the base reports it is initialized. The
        /// stored records are written before anything is queued.
        /// </summary>
        public void AddMediaToDownload(List<MediaDownloadInfo> mediaDownloadInfos,
            bool runQueue = true)
        {
            while(!isInitialized) {Thread.Sleep(250);}
            SetupMediaQueue();
            publishProgress = false;
            // Accumulates across calls. Two batches of 10 give a total of 20 until a finalize
            // callback resets it.
            _totalMediaCount += mediaDownloadInfos.Count;            
            // Downloads queued through this manager report completion to
            // FinalizeDownloadedMediaItem.
            var mediaManager = new MediaManager(dataProvider, FinalizeDownloadedMediaItem);
            var downloadItems = new List<LiteDownloadEntity>(mediaDownloadInfos.Count);
            foreach (var mediaDownloadInfo in mediaDownloadInfos)
            {
                LiteDownloadEntity downloadEntity = new LiteDownloadEntity();
                downloadEntity.AmtId = mediaDownloadInfo.AmtId;
                downloadEntity.DownloadUrl = mediaDownloadInfo.DownloadUrl;
                downloadEntity.Path = mediaDownloadInfo.LocalFilePath;
                downloadEntity.FtmMediaId = mediaDownloadInfo.FtmMediaId;
                downloadEntity.Endpoint = null;
                downloadItems.Add(downloadEntity);
            }

            // Only the entities returned here are considered for queuing below.
            var entitiesToReset = mediaManager.BulkInsertMediaToDownload(downloadItems);

            if (runQueue)
            {
                // Reports the whole batch as remaining through the upload progress event. For 12
                // items the payload is (12, 12).
                if (!databaseClosing && (downloadItems.Count > 0) && (SyncMediaUploadProgress != null))
                    SyncMediaUploadProgress(this, new EventArgs<Tuple<int, int>>(Tuple.Create(downloadItems.Count, downloadItems.Count)));

                publishProgress = true;
                
                
                // When the database is closing or the queue is gone, the queue is cancelled and
                // the rest of the batch is abandoned. Items whose stored status is neither
                // DownloadError nor Pending are skipped.
                foreach (var mediaEntity in entitiesToReset)
                {
                    if (!databaseClosing && mediaQueue != null)
                    {
                        lock (_mediaLocker)
                        {
                            var mediaEntityLocal = mediaManager.GetMediaItemsToRetry(mediaEntity.Id);
                            if (mediaEntityLocal == null)
                                continue;
                            if ((mediaEntityLocal.Status == MediaStatus.DownloadError) ||
                                (mediaEntityLocal.Status == MediaStatus.Pending))
                            {
                                mediaEntity.Status = MediaStatus.Downloading;
                                mediaManager.UpdateMedia(mediaEntity);
                                try
                                {
                                    if (mediaQueue != null)
                                    {
                                        lock (mediaQueueLocker)
                                        {
                                            // A rooted path is used as it is. A relative one such
                                            // as photos\a.jpg is combined with the media directory
                                            // of the tree data file.
                                            mediaQueue?.AddCommandToQueue(new DownloadMediaCommand(
                                              new MediaWorker(transferService, locatorService,
                                                    () => IsSyncAvailable, dataProvider), mediaEntity,
                                                mediaManager, mediaEntity.DownloadUrl,
                                                    (Path.IsPathRooted(mediaEntity.Path)
                                                    ? mediaEntity.Path
                                                    : Path.Combine(
                                                        FileUtils.GetMediaDirectory(
                                                        FileUtils.FtmTreeDataFilePath),
                                                        mediaEntity.Path)),
                                                mediaQueue.CancelationSource.Token));
                                        }
                                    }
                                        
                                }
                                catch (ArgumentException)
                                {
                                    // An ArgumentException while building the path or command
                                    // marks the item NotFound instead of queuing it.
                                    mediaEntity.Status = MediaStatus.NotFound;
                                    mediaManager.UpdateMedia(mediaEntity);
                                }

                                continue;
                            }

                            continue;
                        }
                    }

                    // Reached only when closing or when no queue exists, because every queued or
                    // skipped item continues the loop.
                    mediaQueue?.CancelationSource.Cancel();
                    return;
                }
            }
        }

        /// <summary>
        /// Same flow as AddMediaToDownload for uploads, but it does not wait for initialization and
        /// stops silently on closing.
        /// </summary>
        [Obsolete("We don't upload media using mediaqueue")]
        public void AddMediaToUpload(List<MediaUploadInfo> mediaUploadInfos, ITransferService transService, bool isIncrementalSync = false)
        {
            
            SetupMediaQueue();
            publishProgress = false;
            MediaUploadInfos = mediaUploadInfos;
            _totalMediaCount += mediaUploadInfos.Count;
            var mediaManager = new MediaManager(dataProvider, FinalizeUploadedMediaItem);
            var uploadItems = new List<LiteUploadEntity>(mediaUploadInfos.Count);
            foreach (var mediaUploadInfo in mediaUploadInfos)
            {
                LiteUploadEntity uploadEntity = new LiteUploadEntity();
                uploadEntity.AmtId = mediaUploadInfo.AmtId;
                uploadEntity.Path = mediaUploadInfo.LocalFilePath;
                uploadEntity.FtmMediaId = mediaUploadInfo.FtmMediaId;
                uploadItems.Add(uploadEntity);
            }

            // isIncrementalSync is passed through unchanged to the bulk insert.
            var entitesToReset = mediaManager.BulkInsertMediaToUpload(uploadItems, isIncrementalSync);
            publishProgress = true;
            foreach (var mediaEntity in entitesToReset)
            {
                if (databaseClosing)
                    break;

                lock (_mediaLocker)
                {
                    var mediaEntityLocal = mediaManager.GetMediaItemsToRetry(mediaEntity.Id);
                    if (mediaEntityLocal == null)
                        continue;
                    // Only items still Pending or Copying in storage are marked Uploading.
                    if ((mediaEntityLocal.Status == MediaStatus.Pending) ||
                        (mediaEntityLocal.Status == MediaStatus.Copying))
                    {
                        mediaEntity.Status = MediaStatus.Uploading;
                        mediaManager.UpdateMedia(mediaEntity);

                        // Only items without a stored AMTId get a command. Others are marked
                        // Uploading but not queued.
                        if (mediaEntityLocal.AMTId.GetValueOrDefault(Guid.Empty) == Guid.Empty)
                        {
                            // The transService argument is used when given, otherwise the instance
                            // field. No locator service is passed.
                            MediaWorker mediaUploadWorker = new MediaWorker((transService != null) ? transService : transferService, null,
                                () => IsSyncAvailable, dataProvider);
                            var mediaUploadInfo = MediaUploadInfos?.FirstOrDefault(x => x.FtmMediaId == mediaEntity.FtmMediaId);
                            lock (mediaQueueLocker)
                            {
                                mediaQueue?.AddCommandToQueue(new UploadMediaCommand(mediaUploadWorker, mediaEntity, mediaManager,
                                    mediaUploadInfo?.WatermarkOptions));
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// databaseClosing is cleared after the base initializes, so that queue creation and the
        /// enqueue loops run again. Then an asynchronous retry is started.
        /// </summary>
        protected override void InitializeSupportingComponents()
        {
            base.InitializeSupportingComponents();
            databaseClosing = false;

            SetupMediaQueue();

            RetryUnfinishedItems();

        }

        /// <summary>
        /// Completion callback for the asynchronous retry. EndInvoke must be called, and any
        /// exception from DoRetryItems is logged and swallowed here so it cannot escape the pool
        /// thread.
        /// </summary>
        private static void DoNothingCallBack(IAsyncResult result)
        {
            // AsyncState holds the delegate itself, as passed by RetryUnfinishedItems.
            AsyncRetryCaller caller = (AsyncRetryCaller)result.AsyncState;
            try
            {
                caller.EndInvoke(result);
            }
            catch (Exception error)
            {
                MediaSyncLog.AddLogEntry(error, "Retrying media failed");
            }

        }

        private delegate void AsyncRetryCaller();

        /// <summary>
        /// Starts DoRetryItems on a pool thread and returns at once, but only when logged in and
        /// sync is available. Several passes can overlap, and the re-reads under _mediaLocker keep
        /// them from queuing an item twice.
        /// </summary>
        private void RetryUnfinishedItems()
        {

            if (FTMSecurity.IsLoggedIn && IsSyncAvailable)
            {
                AsyncRetryCaller caller = DoRetryItems;
                AsyncCallback callback = DoNothingCallBack;
                caller.BeginInvoke(callback, caller);
            }

        }

        /// <summary>
        /// Runs on the UI thread each time the database opens.
        /// </summary>
        [Microsoft.Practices.CompositeUI.EventBroker.EventSubscription("FtmDatabaseOpened", Microsoft.Practices.CompositeUI.EventBroker.ThreadOption.UserInterface)]
        public void HandleDbOpened(object sender, EventArgs e)
        {
            RecreateRetryTimer();
        }

        /// <summary>
        /// Replaces any existing timer, so only one runs. The first tick comes after 5 s, then one
        /// every 5 s.
        /// </summary>
        private void RecreateRetryTimer()
        {
            var callback = new TimerCallback(RetryMediaByTimer);

            KillRetryTimer();

            _timer = new Timer(callback, null, 5000, 5000);
        }

        /// <summary>
        /// Change(-1, -1) stops further ticks before the timer is disposed.
        /// </summary>
        private void KillRetryTimer()
        {
            if (_timer == null) return;

            _timer.Change(-1, -1);
            _timer.Dispose();
            _timer = null;
        }

        /// <summary>
        /// Sets the closing flag before dropping the queue, so running loops stop at their next
        /// check.
        /// </summary>
        [Microsoft.Practices.CompositeUI.EventBroker.EventSubscription("FtmDatabaseClosing", Microsoft.Practices.CompositeUI.EventBroker.ThreadOption.UserInterface)]
        public void HandleDbClosing(object sender, EventArgs e)
        {
            databaseClosing = true;
            StopAndRemoveMediaQueue();
        }

        /// <summary>
        /// Raised by this class's own OnlineChanged publication as well, so every tree state change
        /// triggers a retry.
        /// </summary>
        [Microsoft.Practices.CompositeUI.EventBroker.EventSubscription("SyncOnlineChanged", Microsoft.Practices.CompositeUI.EventBroker.ThreadOption.UserInterface)]
        public void HandleSyncOnlineChanged(object sender, EventArgs e)
        {
            RetryUnfinishedItems();
        }

        /// <summary>
        /// Runs on a timer thread. While logged out or syncing it does nothing, so it keeps ticking
        /// every 5 s. Otherwise it stops the timer, ignoring errors, and reinitializes, which
        /// starts a retry.
        /// </summary>
        private void RetryMediaByTimer(object o)
        {
            if (FTMSecurity.IsLoggedIn && !SyncIsInProgress)
            {
                try
                { KillRetryTimer(); }
                catch { }
                InitializeSupportingComponents();
            }
        }

        /// <summary>
        /// Runs on the publisher's thread rather than the UI thread.
        /// </summary>
        [Microsoft.Practices.CompositeUI.EventBroker.EventSubscription("UserLoggedIn", Microsoft.Practices.CompositeUI.EventBroker.ThreadOption.Publisher)]
        public void UserLogIn(object sender, EventArgs arguments)
        {
            RetryUnfinishedItems();
        }

        /// <summary>
        /// The setter acts only on a real change. When a sync ends and data is available, a retry
        /// picks up media held back during the sync.
        /// </summary>
        public override bool SyncIsInProgress
        {
            get
            {
                return _syncIsInProgress;
            }
            set
            {
                if (_syncIsInProgress != value)
                {
                    _syncIsInProgress = value;
                    if (!_syncIsInProgress)
                    {
                        if (dataProvider?.IsDataAvailable ?? false)
                        {
                            RetryUnfinishedItems();
                        }
                    }
                }
                
            }
        }

        /// <summary>
        /// A retry pass. It finalizes downloads first, then re-queues failed downloads and uploads,
        /// then finalizes uploads if any are waiting.
        /// </summary>
        private void DoRetryItems()
        {

            // Skips when a sync is running, or when validation is in progress and its error
            // requires a restart.
            if (SyncIsInProgress || FTM.Shared.Settings.Default.SyncValidateState == SyncValidateState.InProgress &&
                FTM.Shared.Settings.Default.SyncValidateError == SyncValidateErrorType.FtmRestartRequired)
                return;

            if (string.IsNullOrWhiteSpace(ftmConnectionString) || dataProvider == null)
            {
                return;
            }

            // Two managers with different callbacks, so each completion reaches the matching
            // finalize method.
            var mediaManager = new MediaManager(dataProvider, FinalizeUploadedMediaItem);
            var mediaDownloadManager = new MediaManager(dataProvider, FinalizeDownloadedMediaItem);

            // Finishes downloads awaiting finalization on this thread before anything is
            // re-queued.
            foreach (var mediaEntity in mediaDownloadManager.GetMediaItemsToFinalize())
                FinalizeDownloadedMediaItem(mediaEntity, string.Empty);

            IList<MediaEntity> entitiesToCompute = null;
            try
            {
                // A failure to read the retry list is treated like an empty result and ends the
                // pass below.
                entitiesToCompute = mediaManager.GetMediaItemsToRetry(false);
            }
            catch
            {
                entitiesToCompute = null;
            }
            
            // Without a queue nothing is re-queued, but the download finalization above has
            // already happened.
            if ((mediaQueue == null) || (entitiesToCompute == null))
                return;

            var itemsToUpload = entitiesToCompute.Count;
            // The total is raised to at least the retry count. A total of 5 with 8 items to retry
            // becomes 8.
            if (itemsToUpload > _totalMediaCount)
                _totalMediaCount = itemsToUpload;
            publishProgress = false;

            // With nothing to retry, waiting uploads are finalized only if someone listens for
            // upload progress. The null entity is fine because that callback reads state from
            // storage.
            if (itemsToUpload == 0)
            {
                if (SyncMediaUploadProgress != null)
                {
                    var uploadedItems = mediaManager.GetMediaItemsThatAreUploaded();
                    if (uploadedItems != null && uploadedItems.Count > 0)
                    {
                        publishProgress = true;
                        _totalMediaCount = uploadedItems.Count;
                        FinalizeUploadedMediaItem(null, DatabasePath);
                    }
                }
            }
            else
            {
                if (!databaseClosing && itemsToUpload > 0)
                    SyncMediaUploadProgress?.Invoke(this, new EventArgs<Tuple<int, int>>(Tuple.Create(itemsToUpload, _totalMediaCount)));

                foreach (var mediaEntity in entitiesToCompute)
                {
                    if (!databaseClosing && mediaQueue != null)
                    {
                        // Items listed as DownloadError or Synchronized take the download branch.
                        // Only those still DownloadError in storage are re-queued, and the rest
                        // continue the loop without reaching the upload branch.
                        if ((mediaEntity.Status == MediaStatus.DownloadError) ||
                            (mediaEntity.Status == MediaStatus.Synchronized))
                        {
                            lock (_mediaLocker)
                            {
                                var mediaEntityLocal = mediaDownloadManager.GetMediaItemsToRetry(mediaEntity.Id);
                                if ((mediaEntityLocal != null) &&
                                    (mediaEntityLocal.Status == MediaStatus.DownloadError))
                                {
                                    // Stamps the attempt time before the status change is stored.
                                    mediaEntity.LastAttemptDate = DateTime.UtcNow;
                                    mediaEntity.Status = MediaStatus.Downloading;
                                    mediaDownloadManager.UpdateMedia(mediaEntity);
                                    try
                                    {
                                        if (mediaQueue != null)
                                        {
                                            lock (mediaQueueLocker)
                                            {
                                                if (mediaQueue != null)
                                                    mediaQueue.AddCommandToQueue(
                                                        new DownloadMediaCommand(
                                                            new MediaWorker(transferService, locatorService,
                                                                () => IsSyncAvailable, dataProvider),
                                                            mediaEntity, mediaDownloadManager,
                                                            mediaEntity.DownloadUrl,
                                                            (Path.IsPathRooted(mediaEntity.Path)
                                                                ? mediaEntity.Path
                                                                : Path.Combine(FileUtils.GetMediaDirectory(
                                                                    FileUtils.FtmTreeDataFilePath), mediaEntity.Path)),
                                                            mediaQueue.CancelationSource.Token));
                                            }
                                        }
                                            
                                    }
                                    catch (ArgumentException)
                                    {
                                        // An ArgumentException while building the path or command
                                        // marks the item NotFound.
                                        mediaEntity.Status = MediaStatus.NotFound;
                                        mediaDownloadManager.UpdateMedia(mediaEntity);
                                    }
                                    continue;
                                }

                                continue;
                            }
                        }

                        // Items still Pending, UploadError or Copying in storage are re-marked
                        // Uploading. A command is queued only if they have no AMTId.
                        if ((mediaEntity.Status == MediaStatus.UploadError) || (mediaEntity.Status == MediaStatus.Copying))
                        {
                            lock (_mediaLocker)
                            {
                                var mediaEntityLocal = mediaManager.GetMediaItemsToRetry(mediaEntity.Id);
                                if (mediaEntityLocal == null)
                                    continue;
                                if ((mediaEntityLocal.Status == MediaStatus.Pending) ||
                                    (mediaEntityLocal.Status == MediaStatus.UploadError) ||
                                    (mediaEntityLocal.Status == MediaStatus.Copying))
                                {
                                    mediaEntity.LastAttemptDate = DateTime.UtcNow;
                                    mediaEntity.Status = MediaStatus.Uploading;

                                    mediaManager.UpdateMedia(mediaEntity);

                                    if (mediaEntityLocal.AMTId.GetValueOrDefault(Guid.Empty) == Guid.Empty)
                                    {
                                        // Unlike AddMediaToUpload, this uses the instance transfer
                                        // service and also passes the locator service.
                                        MediaWorker mediaUploadWorker = new MediaWorker(transferService, locatorService, () => IsSyncAvailable, dataProvider);
                                        var mediaUploadInfo = MediaUploadInfos?.FirstOrDefault(x => x.FtmMediaId == mediaEntityLocal.FtmMediaId);
                                        lock (mediaQueueLocker)
                                        {
                                            mediaQueue?.AddCommandToQueue(new UploadMediaCommand(mediaUploadWorker, mediaEntity,
                                                mediaManager, mediaUploadInfo?.WatermarkOptions));
                                        }
                                    }

                                }

                            }
                        }
                        
                    }
                    else
                    {
                        // When closing or the queue is gone, progress is re-enabled and the rest
                        // of the pass is abandoned, including the upload finalization below.
                        publishProgress = true;
                        return;
                    }
                }


                // Reports the uploading plus downloading count now in storage against the total.
                if (!databaseClosing && itemsToUpload > 0)
                    SyncMediaUploadProgress?.Invoke(this, new EventArgs<Tuple<int, int>>(
                        Tuple.Create((int)(mediaManager.CountUploadingMedia()+
                          mediaDownloadManager.CountDownloadingMedia()),
                          _totalMediaCount)));
            }

            if (!databaseClosing)
            {
                // Uploads waiting for finalization reset the total to their count and are then
                // reported complete. With 30 waiting, the payload is (30, 30).
                var uploadedItems = mediaManager.GetMediaItemsThatAreUploaded();
                if (uploadedItems != null && uploadedItems.Count > 0)
                {
                    publishProgress = true;
                    _totalMediaCount = uploadedItems.Count;
                    FinalizeUploadedMediaItem(null, DatabasePath);
                    if (SyncMediaUploadProgress != null)
                        SyncMediaUploadProgress(this, new EventArgs<Tuple<int, int>>(Tuple.Create(_totalMediaCount, _totalMediaCount)));
                }
            }


            publishProgress = true;
        }

        
        /// <summary>
        /// Progress depends on publishProgress, but the completion event is raised whenever the
        /// count is zero.
        /// </summary>
        public void RaiseSyncMediaUploadProgress(int remainingItemsCount)
        {
            if (SyncMediaUploadProgress != null && publishProgress)
                SyncMediaUploadProgress(this, new EventArgs<Tuple<int, int>>(Tuple.Create(remainingItemsCount, _totalMediaCount)));

            if (remainingItemsCount == 0 && AllSyncMediaCompleted != null)
                AllSyncMediaCompleted(this, new EventArgs());
        }

        /// <summary>
        /// Neither argument is read. All counts come from storage, so it can be called with null
        /// after a retry pass.
        /// </summary>
        public void FinalizeUploadedMediaItem(MediaEntity mediaEntity, string syncDbPath)
        {
            lock (lockObject)
            {
                var mediaManager = new MediaManager(dataProvider);

                // Items still uploading that have no AMTId. A count of zero means nothing is left
                // to upload.
                var itemsToFile = mediaManager.CountUploadingMediaWithoutAMTId();

                var uploadedItems = mediaManager.GetMediaItemsThatAreUploaded();

                // Reports the items still uploading, or when there are none, the number of
                // uploaded items.
                if (SyncMediaUploadProgress != null && publishProgress && !databaseClosing)
                    SyncMediaUploadProgress(this, new EventArgs<Tuple<int, int>>(
                        Tuple.Create(itemsToFile > 0 ? (int)itemsToFile : uploadedItems.Count, _totalMediaCount)));

                // Starts finalization once at least one item is uploaded and either nothing
                // remains or 25 or more are waiting. With 40 remaining, 25 uploaded fires it and
                // 10 waits.
                if (FTM.Shared.Settings.Default.SyncIsValid && uploadedItems.Count > 0 && (itemsToFile == 0 || uploadedItems.Count >= UploadChunkSize))
                {
                    // Throttles passes to one per minute. If the last try was 20 s ago, the thread
                    // sleeps 40 s while holding lockObject, which also holds up other finalize
                    // callbacks.
                    var timeLapsed = new TimeSpan(DateTime.Now.Ticks - _lastPrepareAttempt.Ticks);
                    if (!_firstMediaProjectUploadPass && timeLapsed.TotalSeconds < 60)
                    {
                        try
                        {
                            Thread.Sleep(60000 - (int) timeLapsed.TotalMilliseconds);
                        }
                        catch
                        {
                            Thread.Sleep(60000);
                        }
                    }
                    _lastPrepareAttempt = DateTime.Now;
                    try
                    {
                        // A failed or throwing authorization is logged and returns, which also
                        // skips the completion check below.
                        if (!AuthorizeSync(SyncOperation.Creation))
                            throw Error;
                    }
                    catch (Exception error)
                    {
                        MediaSyncLog.AddLogEntry(error, "AuthorizeSync failed");
                        return;
                    }

                    if (!IsSyncAvailable)
                    {
                        // The missing availability is logged and the method returns, skipping the
                        // completion check below.
                        MediaSyncLog.AddLogEntry("Sync is not available");
                        return;
                    }
                    // Broker subscribers perform the finalize task itself.
                    FinalizeUploadMediaTask.Raise(this, new EventArgs());
                }

                // Ends the cycle when nothing is left to upload or sync is not valid: it sends the
                // final progress, resets the total and raises completion.
                if (itemsToFile == 0 || !FTM.Shared.Settings.Default.SyncIsValid)
                {
                    if (SyncMediaUploadProgress != null && publishProgress && !databaseClosing)
                        SyncMediaUploadProgress(this, new EventArgs<Tuple<int, int>>(Tuple.Create((int)itemsToFile, _totalMediaCount)));

                    _totalMediaCount = 0;
                    if (AllSyncMediaCompleted != null)
                        AllSyncMediaCompleted(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Keeps the project carried by the event argument.
        /// </summary>
        private void SyncManager_MediaUploaded(object sender, EventArgs<FtmSyncProject> e)
        {
            _mediaUploadProject = e.Data;
        }

        /// <summary>
        /// Reads the entity's status and path, so it needs a non-null entity. The provider is
        /// checked again under the lock because it can be cleared while waiting.
        /// </summary>
        public void FinalizeDownloadedMediaItem(MediaEntity mediaEntity, string syncDbPath)
        {
            if (dataProvider == null)
                return;
            lock (lockObject) 
            {
                if (dataProvider == null)
                    return;
                var mediaManager = new MediaManager(dataProvider);

                // A synchronized file present on disk is stamped with the last sync time,
                // announced and its record removed. Without state it is stamped with the current
                // time and the record stays. Any exception is swallowed, leaving the record in
                // place.
                if (mediaEntity.Status == MediaStatus.Synchronized)
                {
                    var fileName = Path.IsPathRooted(mediaEntity.Path)
                        ? mediaEntity.Path
                        : Path.Combine(FileUtils.GetMediaDirectory(FileUtils.FtmTreeDataFilePath), mediaEntity.Path);
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            var state = GetCurrentState();
                            if (state != null)
                            {
                                // A LastSync equal to the epoch means never synced, so the current
                                // UTC time is used.
                                var dateTime = (state.LastSync != _minValue)
                                    ? state.LastSync.ToUniversalTime()
                                    : DateTime.UtcNow;
                                File.SetLastWriteTimeUtc(fileName, dateTime);

                            SyncMediaItemDownloaded?.Invoke(this,
                                    new EventArgs<Tuple<string, long?, string>>(Tuple.Create(state.TreeName,
                                        mediaEntity.FtmMediaId, fileName)));
                                mediaManager.RemoveMediaItem(mediaEntity);
                            }
                            else
                            {
                                File.SetLastWriteTimeUtc(fileName, DateTime.UtcNow);
                            }
                        }
                        catch
                        {

                        }
                    }
                    
                }

                var itemsToIndex = (int)mediaManager.CountDownloadingMedia();

                // Reopens the log at each multiple of 25 remaining downloads. At 50 it reopens, at
                // 49 it does not.
                if ((itemsToIndex>0)&&(itemsToIndex%UploadChunkSize==0))
                {
                    MediaSyncLog.Close();
                    MediaSyncLog.CreateMediaSyncLog(ftmProjectId);
                }

                if (SyncMediaDownloadProgress != null && publishProgress && !databaseClosing)
                    SyncMediaDownloadProgress(this, new EventArgs<Tuple<int, int>>(Tuple.Create(itemsToIndex, _totalMediaCount)));

                // With no downloads left, the log is closed, the total reset and completion
                // raised.
                if (itemsToIndex == 0)
                {
                    MediaSyncLog.Close();
                    _totalMediaCount = 0;
                    if (AllSyncMediaCompleted != null)
                        AllSyncMediaCompleted(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// The list comes straight from storage, with no filtering here.
        /// </summary>
        public List<MediaEntity> GetFailedMedia()
        {
            var mediaManager = new MediaManager(dataProvider);
            return mediaManager.GetMediaItemsWithErrors();
        }

        /// <summary>
        /// Replaces the total with this list's count. Each item is routed by the status the caller
        /// holds and queued only if storage still agrees. Statuses not handled by the switch are
        /// ignored.
        /// </summary>
        public void RetryMediaItems(IList<MediaEntity> retryItems)
        {
            var mediaDownloadManager = new MediaManager(dataProvider, FinalizeDownloadedMediaItem);
            var mediaUploadManager = new MediaManager(dataProvider, FinalizeUploadedMediaItem);
            _totalMediaCount = retryItems.Count;
            publishProgress = false;
            
            foreach (var mediaEntity in retryItems)
            {
                if (!databaseClosing && mediaQueue != null)
                {
                    switch (mediaEntity.Status)
                    {
                        case MediaStatus.DownloadError:
                        case MediaStatus.NotFound:
                            lock (_mediaLocker)
                            {
                                var mediaEntityLocal = mediaDownloadManager.GetMediaItemsToRetry(mediaEntity.Id);
                                // The stored status must still match. Otherwise the item, or one
                                // no longer stored, is skipped without being queued.
                                if (mediaEntityLocal == null)
                                    continue;
                                if ((mediaEntityLocal.Status == MediaStatus.DownloadError) ||
                                    (mediaEntityLocal.Status == MediaStatus.NotFound))
                                {
                                    mediaEntity.Status = MediaStatus.Downloading;
                                    mediaDownloadManager.UpdateMedia(mediaEntity);
                                    try
                                    {
                                        if (mediaQueue != null)
                                        {
                                            lock (mediaQueueLocker)
                                            {
                                                if (mediaQueue != null)
                                                    mediaQueue.AddCommandToQueue(
                                                        new DownloadMediaCommand(
                                                            new MediaWorker(transferService, locatorService,
                                                                () => IsSyncAvailable, dataProvider),
                                                            mediaEntity, mediaDownloadManager, mediaEntity.DownloadUrl,
                                                            (Path.IsPathRooted(mediaEntity.Path)
                                                                ? mediaEntity.Path
                                                                : Path.Combine(FileUtils.GetMediaDirectory(
                                                                    FileUtils.FtmTreeDataFilePath), mediaEntity.Path)),
                                                            mediaQueue.CancelationSource.Token));
                                            }
                                        }
                                    }
                                    catch (ArgumentException)
                                    {
                                        mediaEntity.Status = MediaStatus.NotFound;
                                        mediaDownloadManager.UpdateMedia(mediaEntity);
                                    }

                                    continue;
                                }

                                continue;
                            }
                        // Items still Pending, UploadError or Copying in storage are marked
                        // Uploading, and those without an AMTId get a command.
                        case MediaStatus.UploadError:
                        case MediaStatus.Pending:
                        case MediaStatus.Copying:
                            lock (_mediaLocker)
                            {
                                var mediaEntityLocal = mediaUploadManager.GetMediaItemsToRetry(mediaEntity.Id);
                                if (mediaEntityLocal == null)
                                    continue;
                                if ((mediaEntityLocal.Status == MediaStatus.Pending) ||
                                    (mediaEntityLocal.Status == MediaStatus.UploadError) ||
                                    (mediaEntityLocal.Status == MediaStatus.Copying))
                                {
                                    mediaEntity.Status = MediaStatus.Uploading;

                                    mediaUploadManager.UpdateMedia(mediaEntity);

                                    if (mediaEntityLocal.AMTId.GetValueOrDefault(Guid.Empty) == Guid.Empty)
                                    {
                                        MediaWorker mediaUploadWorker = new MediaWorker(transferService, locatorService, () => IsSyncAvailable, dataProvider);
                                        var mediaUploadInfo = MediaUploadInfos?.FirstOrDefault(x => x.FtmMediaId == mediaEntityLocal.FtmMediaId);
                                        lock (mediaQueueLocker)
                                        {
                                            mediaQueue?.AddCommandToQueue(new UploadMediaCommand(mediaUploadWorker, mediaEntity,
                                                mediaUploadManager, mediaUploadInfo?.WatermarkOptions));
                                        }
                                    }

                                }

                            }
                            break;
                    }
                }
                else
                {
                    publishProgress = true;
                    return;
                }
            }

            publishProgress = true;
            // Raised for any non-empty list, even when none of its items was queued.
            if (retryItems.Count > 0 && FinalizeUploadMediaTask != null)
                FinalizeUploadMediaTask(this, EventArgs.Empty);
        }

        /// <summary>
        /// Does nothing without a provider. Failures are swallowed, so callers such as connection
        /// loss or abort go on regardless.
        /// </summary>
        private void ClearMediaStates()
        {
            if (dataProvider != null)
            {
                try
                {
                    var mediaManager = new MediaManager(dataProvider);
                    mediaManager.ClearMediaStates();
                }
                catch
                {
                    
                }
            }
        }
    }
}
