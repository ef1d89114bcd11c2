namespace FTM.Sync.Manager
{
    using System;
    using System.IO;
    using FTM.Data.DF.Sync;
    using FTM.Shared;
    using FTM.Sync.Shared;
    using WebServiceProxies;

    /// <summary>
    /// Opens a tree's sync database and keeps what the sync of that tree needs: whether it is
    /// signed in, online and open, and the tree's last reported state.
    /// </summary>
    public class SyncManager : IDisposable
    {
        protected bool databaseClosing;
        protected bool workingOffline;
        protected bool isInitialized;
        protected DataProvider dataProvider;
        protected Guid ftmProjectId;
        protected string ftmConnectionString;

        private FTM.Data.DF.Sync.SyncManager syncDatabase;
        private FtmSyncState currentState;

        public SyncManager(bool workingOffline)
        {
            this.workingOffline = workingOffline;
        }

        /// <summary>
        /// The tree's sync database, beside the tree file.
        /// </summary>
        public string DatabasePath { get; private set; }

        /// <summary>
        /// Why the last authorization was refused.
        /// </summary>
        public Exception Error { get; private set; }

        public bool IsSyncAvailable
        {
            get { return FTMSecurity.IsLoggedIn && !workingOffline && (dataProvider?.IsDataAvailable ?? false); }
        }

        public virtual bool SyncIsInProgress { get; set; }

        /// <summary>
        /// Opens the sync database of the tree file, creating it when missing, and starts the
        /// components that work on it.
        /// </summary>
        public void Initialize(string treeFilePath, Guid projectId)
        {
            ftmConnectionString = "Data Source=" + treeFilePath;
            ftmProjectId = projectId;
            FileUtils.FtmTreeDataFilePath = treeFilePath;
            DatabasePath = Path.ChangeExtension(treeFilePath, ".sync");
            syncDatabase = new FTM.Data.DF.Sync.SyncManager(DatabasePath);
            syncDatabase.ConnectionChanged += OnConnectionChanged;
            OpenDatabase(syncDatabase, projectId);
            isInitialized = true;
            InitializeSupportingComponents();
        }

        public bool AuthorizeSync(SyncOperation operation)
        {
            Error = FTMSecurity.IsLoggedIn
                ? null
                : new UnauthorizedAccessException("Sign in before the sync may do " + operation + ".");
            return Error == null;
        }

        /// <summary>
        /// The tree's state last reported by OnTreeChanged or OnSyncStarted; null before.
        /// </summary>
        public FtmSyncState GetCurrentState()
        {
            return currentState;
        }

        public virtual void OnSyncStarted(FtmSyncState state)
        {
            currentState = state;
        }

        public virtual void OnTreeChanged(FtmSyncState state)
        {
            currentState = state;
        }

        public virtual void OnStatusChanged(FtmSyncStatus status)
        {
        }

        public virtual void OnFtmRestartRequired(string msg)
        {
        }

        public virtual void CloseDatabase()
        {
            syncDatabase?.Close();
            dataProvider = null;
            isInitialized = false;
        }

        public void Dispose()
        {
            CloseDatabase();
        }

        protected virtual void OnConnectionChanged(object sender, FTM.Data.DF.Sync.SyncManager.ConnectionChangedEventArgs eventArgs)
        {
        }

        protected virtual void OpenDatabase(FTM.Data.DF.Sync.SyncManager syncManager, Guid projectId, bool createIfNotExists = true)
        {
            dataProvider = syncManager.Open(createIfNotExists);
        }

        protected virtual void InitializeSupportingComponents()
        {
        }
    }
}
