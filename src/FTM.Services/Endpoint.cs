namespace FTM.Services
{
    /// <summary>
    /// A server that media is transferred with.
    /// </summary>
    public class Endpoint
    {
    }
}
