namespace WebServiceProxies
{
    /// <summary>
    /// A tree's project on the AMT server.
    /// </summary>
    public class FtmSyncProject
    {
    }
}
