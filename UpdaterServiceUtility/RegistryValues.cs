/*
 * Reads and writes the updater's registry settings: a flag under the local-machine install key
 * that marks whether an update installation has finished, the periodic check interval and the
 * installation folder. It also builds the per-run folder for downloaded updater binaries.
 * SetUpdateInstallCompleteStatus, DeleteUpdateInstallCompleteStatus, IsUpdateInstallComplete and
 * IsUpdateInProgress all act on that one flag value, and they read it differently when it is
 * absent. Every method catches exceptions and returns a fallback instead of throwing.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UpdaterServiceUtility
{
    /// <summary>
    /// RegistryValues class decodes the registry values requried for Updater
    /// </summary>
    public class RegistryValues : IRegistryValues
    {
        #region Constants

        // Obrotro Reg path
        private const string IcaClientInstallRegistryPath = "SOFTWARE\\Obrotro\\Install\\ICA Client";
        private const string ObrotroRegistryPath = "SOFTWARE\\Obrotro";

        // Values
        private const string PeriodicUpdateCheckIntervalInSeconds = "PeriodicUpdateCheckIntervalInSeconds";
        private const string InstallFolderKey = "InstallFolder";
        private const string AutoUpdateRegistryPath = "Software\\Obrotro\\ICA Client\\AutoUpdate";
        private const string UpdateInstallCompleteValue = "UpdateInstallComplete";
        private const string UpdateBinariesFolderName = "Obrotro\\UpdaterBinaries\\";
        private const string DeferCount = "Count";
        /// <summary>
        /// 24 * 60 * 60 * 1000 = 86,400,000 ms; the canary default below works out to 3,600,000 ms.
        /// </summary>
        private const double DefaultUpdaterCheckInterval = 24 * 60 * 60 * 1000;
        private const double DefaultUpdaterCheckIntervalForCanary = 1 * 60 * 60 * 1000;

        #endregion

        /// <summary>
        /// Method to check if current installation is RTME or update
        /// </summary>
        /// <returns></returns>
        public bool IsUpdateInstallComplete()
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it when it is missing, so
                // this needs write access to the local-machine hive; without it the call throws
                // and the method returns false.
                using (var key = Registry.LocalMachine.CreateSubKey(IcaClientInstallRegistryPath, true))
                {
                    if (key != null)
                    {
                        // A missing value counts as complete. A DWORD 0 counts as not complete and
                        // any other number as complete, since Convert.ToBoolean maps zero to
                        // false.
                        var regValue = key.GetValue(UpdateInstallCompleteValue);
                        key.Close();

                        //Value is set to true by Receiver install -
                        //Value is set to false by Updater (before starting update installation) and install completes sets it back to true

                        return ((regValue == null) || Convert.ToBoolean(regValue));
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Method to get periodic update check interval
        /// </summary>
        public double GetPeriodicUpdateCheckIntervalInMS(string ChannelName)
        {
            double pollingPeriodInMS = DefaultUpdaterCheckInterval;
            try
            {
                // The channel only picks the default: "canary" in any letter case gives 3,600,000.
                // A registry value, when present, overrides either default.
                if (!string.IsNullOrEmpty(ChannelName) && ChannelName.Equals("Canary", StringComparison.OrdinalIgnoreCase))
                {
                    pollingPeriodInMS = DefaultUpdaterCheckIntervalForCanary;
                }
                using (var key = Registry.LocalMachine.CreateSubKey(ObrotroRegistryPath, true))
                {
                    if (key != null)
                    {
                        var regValue = key.GetValue(PeriodicUpdateCheckIntervalInSeconds);
                        key.Close();

                        if (regValue != null)
                        {
                            // The registry holds seconds, so a value of 7200 becomes 7,200,000 ms.
                            // If parsing throws, the catch returns the channel default already
                            // chosen.
                            pollingPeriodInMS = (double.Parse(regValue.ToString())) * 1000;
                        }
                    }
                }

                return pollingPeriodInMS;
            }
            catch (Exception)
            {
                return pollingPeriodInMS;
            }
        }

        public bool SetUpdateInstallCompleteStatus(bool isUpdateInstallComplete)
        {
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(IcaClientInstallRegistryPath, true))
                {
                    if (key != null)
                    {
                        // The bool is written as a DWORD (1 or 0), which the readers in this class
                        // turn back into a bool with Convert.ToBoolean.
                        key.SetValue(UpdateInstallCompleteValue, isUpdateInstallComplete, RegistryValueKind.DWord);
                        key.Close();
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the update install complete registry key
        /// </summary>
        /// <returns>true if the key was deleted without any exception, false otherwise</returns>
        public bool DeleteUpdateInstallCompleteStatus()
        {
            try
            {
                //Delete update install complete key
                using (var key = Registry.LocalMachine.CreateSubKey(IcaClientInstallRegistryPath, true))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    // A value that is already absent counts as success, so repeated deletes are
                    // harmless.
                    if (!key.GetValueNames().Contains(UpdateInstallCompleteValue))
                    {
                        return true;
                    }

                    key.DeleteValue(UpdateInstallCompleteValue);
                    key.Close();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the Workspace app Installation path
        /// </summary>
        public string GetIcaClientInstallationPath()
        {
            try
            {
                string installDir = string.Empty;
                // The hive follows the native check: local machine for an earlier admin install,
                // current user otherwise.
                var icaClientInstallRegistry =
                    NativeUpdaterHelper.IsPreviousAdminInstall()
                        ? Registry.LocalMachine
                        : Registry.CurrentUser;
                // OpenSubKey opens the key read-only and returns null for a missing key, hence the
                // null-conditional calls.
                using (var key = icaClientInstallRegistry.OpenSubKey(IcaClientInstallRegistryPath))
                {
                    var regValue = key?.GetValue(InstallFolderKey);

                    if (regValue != null)
                    {
                        // A stored folder that no longer exists on disk is treated like a missing
                        // value, giving an empty string.
                        if (Directory.Exists(regValue.ToString()))   // Check if this path exist
                        {
                            installDir = regValue.ToString();
                        }
                    }

                    key?.Close();
                }
                
                return installDir;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the UpdaterBinariesFolder
        /// </summary>
        public string GetUpdateBinariesFolderPath()
        {
            try
            {
                // A new GUID is appended on each call, so each call yields a different folder of
                // the form <profile>\...\UpdaterBinaries\<guid>.
                var updateBinariesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    UpdateBinariesFolderName, Guid.NewGuid().ToString());
                // On a 64-bit OS, any "system32" in the path, matched case-insensitively, becomes
                // "SysWOW64". A profile under C:\Windows\System32\config\systemprofile would thus
                // yield C:\Windows\SysWOW64\config\systemprofile\....
                return Environment.Is64BitOperatingSystem ? Regex.Replace(updateBinariesFolder, "system32", "SysWOW64", RegexOptions.IgnoreCase) : updateBinariesFolder;
                
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// This method returns Reciever installation path
        /// </summary>
        public string GetReceiverFolderPath()
        {
            try
            {
                // Depends on GetIcaClientInstallationPath, and the Receiver subfolder must also
                // exist on disk; otherwise an empty string is returned.
                string receiverFolderPath = Path.Combine(GetIcaClientInstallationPath(), "Receiver");
                if (Directory.Exists(receiverFolderPath))
                {
                    return receiverFolderPath;
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
            
        }

        /// <summary>
        /// Method to check if the update install is currently in progress
        /// </summary>
        public bool IsUpdateInProgress()
        {
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(IcaClientInstallRegistryPath, true))
                {
                    if (key != null)
                    {
                        // Only a present value equal to zero means in progress. A missing value
                        // gives false here, though IsUpdateInstallComplete treats the same case as
                        // complete.
                        var regValue = key.GetValue(UpdateInstallCompleteValue);
                        key.Close();

                        //Value is set to true by Receiver install -
                        //Value is set to false by Updater (before starting update installation) and install completes sets it back to true

                        return ((regValue != null) && !Convert.ToBoolean(regValue));
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
