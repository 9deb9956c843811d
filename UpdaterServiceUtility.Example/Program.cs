// Example: calls each public job of UpdaterServiceUtility once and prints what it answers.
using System;
using System.IO;
using UpdaterServiceUtility;
using UpdaterServiceUtility.Models;
using UpdaterServiceUtility.ProcessLaunch;

class Program
{
    static void Main(string[] args)
    {
        // The RegistryValues calls run in this order: the install-complete status is written
        // first, then both status checks run, and the delete comes last, so the two reads fall
        // between the write and the delete.
        var registry = new RegistryValues();
        Console.WriteLine($"SetUpdateInstallCompleteStatus(false): {registry.SetUpdateInstallCompleteStatus(false)}");
        Console.WriteLine($"IsUpdateInProgress: {registry.IsUpdateInProgress()}");
        Console.WriteLine($"IsUpdateInstallComplete: {registry.IsUpdateInstallComplete()}");
        Console.WriteLine($"DeleteUpdateInstallCompleteStatus: {registry.DeleteUpdateInstallCompleteStatus()}");
        // The interval comes back in milliseconds, as a double, for the channel name given, here
        // "Canary".
        Console.WriteLine($"Update check interval (Canary): {registry.GetPeriodicUpdateCheckIntervalInMS("Canary")} ms");
        Console.WriteLine($"Install path: '{registry.GetIcaClientInstallationPath()}', Receiver folder: '{registry.GetReceiverFolderPath()}'");
        Console.WriteLine($"Update binaries folder: {registry.GetUpdateBinariesFolderPath()}");

        var utility = new Utility();
        var folder = Path.Combine(Path.GetTempPath(), "updater-example");
        // Builds a folder holding a subfolder and a file, so DeleteDirectory faces a non-empty
        // tree. The Directory.Exists check after it shows whether the whole tree was removed.
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "file.txt"), "x");
        Console.WriteLine($"DeleteDirectory: {utility.DeleteDirectory(folder)}, still there: {Directory.Exists(folder)}");
        utility.CleanCommonDownloadedBinariesFolder();
        var copyData = new WinApi.COPYDATASTRUCT();
        // IntPtr.Zero names no window, so this prints what SendUpdaterMessage returns when the
        // message has no target.
        Console.WriteLine($"SendUpdaterMessage to no window: {utility.SendUpdaterMessage(IntPtr.Zero, 0, 0, ref copyData)}");

        var helper = new UpdaterHelper();
        helper.WriteUILog("example run");
        Console.WriteLine($"IsUserAdmin: {helper.IsUserAdmin()}, IsPreviousAdminInstall: {helper.IsPreviousAdminInstall()}, IsShowSFPolicyPopUp: {helper.IsShowSFPolicyPopUp()}");
        // GetAutoUpdateState is given IntPtr.Zero as its policy pointer.
        Console.WriteLine($"SetUpdaterCheckTimeAsCurrentTime: {helper.SetUpdaterCheckTimeAsCurrentTime()}, AutoUpdateState: {helper.GetAutoUpdateState(IntPtr.Zero)}, UpdaterCleanUp: {helper.UpdaterCleanUp()}");

        var mark = Path.Combine(Path.GetTempPath(), "updater-example-launched.txt");
        // Prints whether the temp file named in the argument string exists right after the launch
        // call returns.
        Console.WriteLine($"LaunchProcessInLoggedInUserContext: {LaunchProcess.LaunchProcessInLoggedInUserContext("/bin/echo", "launched > " + mark)}, mark: {File.Exists(mark)}");

        // Encoding and then decoding the same notification lets the printed fields be compared
        // with the inputs, showing whether the round trip keeps the title, message, button text
        // and action.
        var encoded = NotificationDataProcessing.EncodeNotificationData("Update", "A new version is ready", "Restart", ButtonAction.Restart, false, false);
        var decoded = NotificationDataProcessing.DecodeNotificationData(encoded);
        Console.WriteLine($"Encoded: {encoded}");
        Console.WriteLine($"Decoded: {decoded.Title} / {decoded.Message} / {decoded.ButtonText} / {decoded.ButtonAction}");
    }
}
