namespace UpdaterServiceUtility.Models
{
    /// <summary>
    /// NotificationData class holds the Dynamic Title, Description and action.
    /// </summary>
    public class NotificationData
    {
        /// <summary>
        /// Field names form the JSON keys, so renaming one breaks decoding of text encoded by
        /// another build.
        /// </summary>
        public string Title;
        public string Message;
        public string ButtonText;
        public ButtonAction ButtonAction;
        public bool IsUpdateInstallInProgress;
        public bool NoButton;

    }
}
