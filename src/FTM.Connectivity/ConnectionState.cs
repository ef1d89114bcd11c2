namespace FTM.Connectivity
{
    /// <summary>
    /// Whether this computer reaches the network.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        Connected
    }
}
