namespace TaldaTor.Shared.Interfaces
{
    /// <summary>
    /// Finds the AMT server's services; handed on to the media transfers.
    /// </summary>
    public interface ILocatorService
    {
    }
}
