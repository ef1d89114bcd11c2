namespace FTM.Shared
{
    /// <summary>
    /// The program's settings that the sync reads: a valid sync, not validating, no error.
    /// </summary>
    public class Settings
    {
        private static readonly Settings defaultInstance = new Settings();

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        public bool SyncIsValid { get; set; } = true;

        public SyncValidateState SyncValidateState { get; set; }

        public SyncValidateErrorType SyncValidateError { get; set; }
    }
}
