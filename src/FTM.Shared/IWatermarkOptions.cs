namespace FTM.Shared
{
    /// <summary>
    /// The watermark settings an uploaded media file is given on the AMT server.
    /// </summary>
    public interface IWatermarkOptions
    {
    }
}
