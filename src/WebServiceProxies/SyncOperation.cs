namespace WebServiceProxies
{
    /// <summary>
    /// An operation that needs the sync to be authorized.
    /// </summary>
    public enum SyncOperation
    {
        Creation
    }
}
