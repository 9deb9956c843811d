namespace UpdaterServiceUtility.Models
{
    /// <summary>
    /// Action of the button shown on the Updater UI notification.
    /// </summary>
    public enum ButtonAction
    {
        None,
        InstallUpdate,
        Restart,
        Close
    }

    /// <summary>
    /// Kind of message sent over the named pipe.
    /// </summary>
    public enum MessageType
    {
        Update,
        Installation
    }

    /// <summary>
    /// Auto-update state as the native updater library reports it.
    /// </summary>
    public enum AUTOUPDATE_STATE
    {
        AUTOUPDATE_STATE_AUTO = 0,
        AUTOUPDATE_STATE_MANUAL = 1,
        AUTOUPDATE_STATE_DISABLED = 2
    }
}
