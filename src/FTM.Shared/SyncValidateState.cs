namespace FTM.Shared
{
    /// <summary>
    /// Where the validation of the tree's sync stands.
    /// </summary>
    public enum SyncValidateState
    {
        None,
        InProgress
    }
}
