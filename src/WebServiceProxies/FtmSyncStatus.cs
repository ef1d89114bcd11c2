namespace WebServiceProxies
{
    /// <summary>
    /// The progress of a tree's sync, as the server reports it.
    /// </summary>
    public class FtmSyncStatus
    {
    }
}
