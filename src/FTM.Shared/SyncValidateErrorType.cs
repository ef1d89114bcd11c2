namespace FTM.Shared
{
    /// <summary>
    /// What the validation of the tree's sync found wrong.
    /// </summary>
    public enum SyncValidateErrorType
    {
        None,
        FtmRestartRequired
    }
}
