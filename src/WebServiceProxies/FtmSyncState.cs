namespace WebServiceProxies
{
    using System;

    /// <summary>
    /// The sync state of a tree.
    /// </summary>
    public class FtmSyncState
    {
        public string TreeName { get; set; }

        /// <summary>
        /// When the tree last synced; the Unix epoch means never.
        /// </summary>
        public DateTime LastSync { get; set; }
    }
}
