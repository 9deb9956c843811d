/*
 * Holds the fixed names, paths, switches, timeouts and window identifiers that the updater
 * service, the updater UI and the notification processes share, so each side agrees on pipe names,
 * executable names and registry locations. Most members are compile-time constants; the two
 * dictionaries, the binaries folder name and the process list are static fields built once when
 * the class is first used.
 */
using System.Collections.Generic;

namespace UpdaterServiceUtility.Models
{
    public class Constants
    {
        //Named Pipe Constants
        public const string NamedPipeServerName = ".";
        /// <summary>
        /// Both pipe names pair with the "." server name above, which in Windows pipe naming means
        /// the local machine; the service side and the UI side must use the same strings, or the
        /// connection is never found.
        /// </summary>
        public const string UpdaterServicePipeName = "UpdaterServicePipe-800fad42-1d0f-4f66-8e18-8a0938cdc721";
        public const string HangOnUIPipeName = "HangOnUIPipe-4d203f78-0c96-4161-aafb-571a0ff313b5";
        public const int NamedPipeBufferSize = 1024;
        public const int UpdaterToServiceTimeoutPeriod = 5000;

        // EXE's Constants
        public const string ReceiverExe = "Receiver.exe";
        public const string PrefPanelExe = "PrefPanel.exe";
        public const string UpdaterExe = "ObrotroReceiverUpdater.exe";

        //Command line arguments
        public const string CmdLineArgsFromSystray = " fromsystray";
        /// <summary>
        /// Like the systray argument above, these switches start with a space so they can be
        /// appended straight onto an executable path when a command line is built.
        /// </summary>
        public const string CmdLineArgsPeriodicUpdateCheck = " fromappreceiver";
        public const string CmdLineArgsPluginInstall = " fromssp";
        /// <summary>
        /// Unlike the switches above, this one has no leading space, so code that builds an msiexec
        /// command line has to add its own separator before it.
        /// </summary>
        public const string CmdLineArgsForRTMEUpdateInstall = "/quiet";
        public const string MsiExec = "msiexec.exe";

        // Process names
        public const string ExplorerProcessName = "explorer";

        //UpdaterUI
        public const string ObrotroReceiverUpdaterName = "ObrotroReceiverUpdater";
        public const string SilentUpdateStatusWindowName = "SilentUpdateStatus";
        public const string TrolleyExpressName = "TrolleyExpress";

        //Timeout
        public const uint InfiniteTimeout = uint.MaxValue;
        /// <summary>
        /// The canary period is exactly half of the default one (21600000 versus 43200000).
        /// </summary>
        public const int DefaultPollPeriod = 43200000;
        public const int DefaultPollPeriodForCanary = 21600000;

        // Registry
        public const string ObrotroRegistryPath = "SOFTWARE\\Obrotro";
        /// <summary>
        /// This path is relative: placed under the path above, it names the same key that
        /// RegistryValues spells out in full as its auto-update path, since registry key names are
        /// case-insensitive.
        /// </summary>
        public const string AutoUpdateRegistryPath = "ICA Client\\AutoUpdate";
        public const string IntervalInSecForUpdateInstall = "IntervalInSecForSilentUpdate";
        public const string PollingTimeElapsed = "PollingTimeElapsed";

        //SelfService Process name
        public const string SelfServiceProcessName = "SelfService";

        /// <summary>
        /// Interval between system tray notification and next forceful install in milliseconds
        /// </summary>
        public const int PollIntervalToNotifySilentAU = 300000; // 5mins

        public const string CWAProductName = "Obrotro Workspace";

        public const string ObrotroBaseFolderName = "Obrotro";

        public const string ActionKey = "action";
        public const string ShutdownCmd = "shutdown";
        /// <summary>
        /// Switches for the Windows shutdown tool: /r restarts rather than powers off, and /t 0
        /// removes the countdown.
        /// </summary>
        public const string RebootArguments = "/r /t 0";
        /// <summary>
        /// Relative path, so it only resolves once it is combined with an installation folder.
        /// </summary>
        public const string SelfServicePath = "SelfServicePlugin\\SelfService.exe";
        public const string SelfServiceArguments = "-showAppPicker";

        //Notifications
        public const string ObrotroWorkspaceNotificationExe = "ObrotroWorkspaceNotification.exe";
        public const string ObrotroWorkspaceNotificationLogFileName = "ObrotroWorkspaceNotification.log";
        public const string UpdaterServiceLogFileName = "UpdaterService.log";
        public const string ToastActivatedArgument = "-ToastActivated";
        public const string LogsFolderName = "Logs";

        /// <summary>
        /// Silent Update Binaries
        /// </summary>
        public static Dictionary<string, string> AutoUpdateBinaries = new Dictionary<string, string>
        {
            { Constants.UpdaterExe, Constants.UpdaterExe},
            { "ObrotroReceiverUpdaterHelper.dll", "ObrotroReceiverUpdaterHelper.dll"},
            { "ObrotroReceiverUpdater_UI.dll", "ObrotroReceiverUpdater_UI.dll"},
            { "UpdaterServiceUtility.dll", "UpdaterServiceUtility.dll"},
            { "ObrotroReceiverUpdater.exe.config", "ObrotroReceiverUpdater.exe.config"},
            { "de\\ObrotroReceiverUpdater_UI.resources.dll", "de\\ObrotroReceiverUpdater_UI.resources.dll"},
            { "es\\ObrotroReceiverUpdater_UI.resources.dll", "es\\ObrotroReceiverUpdater_UI.resources.dll"},
            { "fr\\ObrotroReceiverUpdater_UI.resources.dll", "fr\\ObrotroReceiverUpdater_UI.resources.dll"},
            { "it\\ObrotroReceiverUpdater_UI.resources.dll", "it\\ObrotroReceiverUpdater_UI.resources.dll"},
            { "ja\\ObrotroReceiverUpdater_UI.resources.dll","ja\\ObrotroReceiverUpdater_UI.resources.dll"},
            { "ko\\ObrotroReceiverUpdater_UI.resources.dll", "ko\\ObrotroReceiverUpdater_UI.resources.dll"},
            { "ru\\ObrotroReceiverUpdater_UI.resources.dll", "ru\\ObrotroReceiverUpdater_UI.resources.dll"},
            { "pt-BR\\ObrotroReceiverUpdater_UI.resources.dll","pt-BR\\ObrotroReceiverUpdater_UI.resources.dll"},
            { "zh-CN\\ObrotroReceiverUpdater_UI.resources.dll", "zh-CN\\ObrotroReceiverUpdater_UI.resources.dll"},
            { "zh-TW\\ObrotroReceiverUpdater_UI.resources.dll", "zh-TW\\ObrotroReceiverUpdater_UI.resources.dll"},
            { "nl\\ObrotroReceiverUpdater_UI.resources.dll", "nl\\ObrotroReceiverUpdater_UI.resources.dll"},
            { "ObrotroBrandingHelper.dll", "ObrotroBrandingHelper.dll"},
            { "UtilityDotNet.dll", "UtilityDotNet.dll"},
            { "System.IO.Abstractions.dll", "System.IO.Abstractions.dll"},
            { "Newtonsoft.Json.dll", "Newtonsoft.Json.dll"},
            { "SettingsInterface.dll", "SettingsInterface.dll"},
            { "cpprest143_2_10.dll", "cpprest143_2_10.dll"},
            { @"..\sslsdk_b.dll", "sslsdk_b.dll"}
        };

        /// <summary>
        /// Name of the folder that Utility.CleanCommonDownloadedBinariesFolder deletes from beside
        /// the per-run GUID folders under the updater binaries path.
        /// </summary>
        public static string DownloadedBinariesFolder = "ObrotroReceiver";

        /// <summary>
        /// Process names without the .exe extension, which is the form that
        /// Process.GetProcessesByName expects.
        /// </summary>
        public static readonly List<string> CWAProcessList = new List<string>
        {
            "SelfService",
            "SelfServicePlugin",
            "WebHelper",
            "concentr",
            "PrefPanel",
            "wfica32"
        };

        public const int REGISTER_OBSERVER = 0x0064;
        public const int UPDATEFROMSYSTRAY = 0x00;
        /// <summary>
        /// Passed to SendMessageTimeout in Utility as its timeout, which that Win32 call reads in
        /// milliseconds.
        /// </summary>
        public const int SENDMESSAGE_TIMEOUT = 1000;

        public const string RECEIVER_WINDOW_CLASS = "ReceiverMessageClass";
        public const string RECEIVER_WINDOW_MESSAGE = "ReceiverMessageWindow";
        public const string LASTDOWNLOADTIMEINMIN = "LastDownloadTimeInMin";
        /// <summary>
        /// Maps the receiver window class name to its window name; the single entry uses the two
        /// constants above as its key and value.
        /// </summary>
        public static Dictionary<string, string> defaultWin32Window = new Dictionary<string, string>()
        {
            { Constants.RECEIVER_WINDOW_CLASS, Constants.RECEIVER_WINDOW_MESSAGE }
        };
    }
}
