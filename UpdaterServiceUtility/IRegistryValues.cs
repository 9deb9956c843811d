namespace UpdaterServiceUtility
{
    /// <summary>
    /// IRegistryValues interface lists the registry values requried for Updater
    /// </summary>
    public interface IRegistryValues
    {
        bool IsUpdateInstallComplete();
        double GetPeriodicUpdateCheckIntervalInMS(string ChannelName);
        bool SetUpdateInstallCompleteStatus(bool isUpdateInstallComplete);
        bool DeleteUpdateInstallCompleteStatus();
        string GetIcaClientInstallationPath();
        string GetUpdateBinariesFolderPath();
        string GetReceiverFolderPath();
        bool IsUpdateInProgress();
    }
}
