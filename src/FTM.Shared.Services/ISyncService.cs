namespace FTM.Shared.Services
{
    /// <summary>
    /// The tree's media sync, as the program's services know it.
    /// </summary>
    public interface ISyncService
    {
    }
}
