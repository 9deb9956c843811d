/*
 * Exercises the updater utility library with xUnit: registry-backed update status and settings,
 * directory cleanup, native helper calls, process launching and notification encoding. Some tests
 * write keys directly under the local machine or current user hive and files under the temp path,
 * so they change real machine state. TempFolder gives each test its own directory. The interval
 * test restores its registry value in a finally block.
 */
using System;
using System.IO;
using Microsoft.Win32;
using UpdaterServiceUtility;
using UpdaterServiceUtility.Models;
using UpdaterServiceUtility.ProcessLaunch;
using Xunit;

public class UpdaterServiceUtilityTests
{
    /// <summary>
    /// Builds a unique folder name from a new GUID under the temp path, creates it and returns its
    /// full path; the caller deletes it.
    /// </summary>
    private static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void RegistryValues_InstallCompleteStatusRoundTrips()
    {
        // Deleting first makes the test start from the absent state whatever earlier runs left
        // behind.
        var registry = new RegistryValues();
        Assert.True(registry.DeleteUpdateInstallCompleteStatus());
        Assert.True(registry.IsUpdateInstallComplete()); // absent counts as complete
        Assert.False(registry.IsUpdateInProgress());

        // Storing false is expected to flip both queries at once: not complete and in progress.
        Assert.True(registry.SetUpdateInstallCompleteStatus(false));
        Assert.False(registry.IsUpdateInstallComplete());
        Assert.True(registry.IsUpdateInProgress());

        Assert.True(registry.DeleteUpdateInstallCompleteStatus());
        // Deleting is expected to report success even when no value is present.
        Assert.True(registry.DeleteUpdateInstallCompleteStatus()); // already absent
    }

    /// <summary>
    /// Each row gives registry seconds, channel and expected milliseconds; "120" gives 120 * 1000 =
    /// 120000, while a missing or non-numeric value falls back to the channel default, so "soon" on
    /// Canary matches the null Canary row.
    /// </summary>
    [Theory]
    [InlineData(null, "Canary", 3600000d)]
    [InlineData(null, "Release", 86400000d)]
    [InlineData("120", "Canary", 120000d)]
    [InlineData("soon", "Canary", 3600000d)]
    public void RegistryValues_CheckIntervalComesFromRegistryOrChannel(string seconds, string channel, double expected)
    {
        using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Obrotro"))
        {
            // Passing false to DeleteValue avoids an exception when the value is already missing,
            // so null rows start clean.
            if (seconds == null) key.DeleteValue("PeriodicUpdateCheckIntervalInSeconds", false);
            else key.SetValue("PeriodicUpdateCheckIntervalInSeconds", seconds);
        }
        try
        {
            Assert.Equal(expected, new RegistryValues().GetPeriodicUpdateCheckIntervalInMS(channel));
        }
        finally
        {
            // Runs even when the assertion fails, so later rows see no leftover value.
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Obrotro"))
                key.DeleteValue("PeriodicUpdateCheckIntervalInSeconds", false);
        }
    }

    [Fact]
    public void RegistryValues_InstallationPathOnlyWhenItExists()
    {
        var install = TempFolder();
        Directory.CreateDirectory(Path.Combine(install, "Receiver"));
        // Writes the install folder into the hive chosen by whether a previous admin install is
        // detected.
        var hive = new UpdaterHelper().IsPreviousAdminInstall() ? Registry.LocalMachine : Registry.CurrentUser;
        using (var key = hive.CreateSubKey("SOFTWARE\\Obrotro\\Install\\ICA Client"))
            key.SetValue("InstallFolder", install);
        Assert.Equal(install, new RegistryValues().GetIcaClientInstallationPath());
        Assert.Equal(Path.Combine(install, "Receiver"), new RegistryValues().GetReceiverFolderPath());

        // Once the folder is gone, the lookup is expected to return empty rather than the stored
        // registry path.
        Directory.Delete(install, true);
        Assert.Equal(string.Empty, new RegistryValues().GetIcaClientInstallationPath());
    }

    [Fact]
    public void Utility_DeletesDirectoryTreeAndCleansDownloadedBinaries()
    {
        var folder = TempFolder();
        Directory.CreateDirectory(Path.Combine(folder, "a", "b"));
        File.WriteAllText(Path.Combine(folder, "a", "b", "f.txt"), "x");
        var utility = new Utility();
        // Removes a nested tree that holds a file; the repeat call on the missing folder still
        // returns true.
        Assert.True(utility.DeleteDirectory(folder));
        Assert.False(Directory.Exists(folder));
        Assert.True(utility.DeleteDirectory(folder)); // nothing to delete

        // The downloaded binaries folder sits in the parent of the update binaries folder.
        var downloaded = Path.Combine(Path.GetDirectoryName(new RegistryValues().GetUpdateBinariesFolderPath()), Constants.DownloadedBinariesFolder);
        Directory.CreateDirectory(downloaded);
        File.WriteAllText(Path.Combine(downloaded, "setup.exe"), "x");
        utility.CleanCommonDownloadedBinariesFolder();
        Assert.False(Directory.Exists(downloaded));

        var copyData = new WinApi.COPYDATASTRUCT();
        // A zero window handle has no receiver, so the send is expected to return -1.
        Assert.Equal(-1, utility.SendUpdaterMessage(IntPtr.Zero, 0, 0, ref copyData)); // no window answers
    }

    [Fact]
    public void UpdaterHelper_CallsTheNativeHelper()
    {
        var helper = new UpdaterHelper();
        helper.WriteUILog("from the tests");
        // The UI log is expected under this fixed name in the temp folder.
        Assert.Contains("from the tests", File.ReadAllText(Path.Combine(Path.GetTempPath(), "ObrotroReceiverUpdaterUI.log")));
        Assert.Equal(0u, helper.SetUpdaterCheckTimeAsCurrentTime());
        Assert.Equal(Environment.UserName == "root", helper.IsUserAdmin());
        Assert.False(helper.IsShowSFPolicyPopUp());

        // Four bytes hold one 32-bit state value passed as the policy pointer.
        var policy = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
        System.Runtime.InteropServices.Marshal.WriteInt32(policy, (int)AUTOUPDATE_STATE.AUTOUPDATE_STATE_DISABLED);
        Assert.Equal(AUTOUPDATE_STATE.AUTOUPDATE_STATE_DISABLED, helper.GetAutoUpdateState(policy));
        // Before cleanup a zero pointer also yields disabled, but after UpdaterCleanUp it yields
        // auto, so the helper keeps state between calls.
        Assert.Equal(AUTOUPDATE_STATE.AUTOUPDATE_STATE_DISABLED, helper.GetAutoUpdateState(IntPtr.Zero));
        System.Runtime.InteropServices.Marshal.FreeHGlobal(policy);
        Assert.Equal(0u, helper.UpdaterCleanUp());
        Assert.Equal(AUTOUPDATE_STATE.AUTOUPDATE_STATE_AUTO, helper.GetAutoUpdateState(IntPtr.Zero));

        helper.SetIsCallFromSsp(true);
        // Reads the static field on NativeUpdaterHelper directly.
        Assert.True(NativeUpdaterHelper.isCallFromSsp);
    }

    [Fact]
    public void LaunchProcess_RunsInItsFolderAndWaits()
    {
        // The space checks that the path reaches the launcher intact.
        var folder = Path.Combine(TempFolder(), "Program Files"); // a space, as under the program files folder
        Directory.CreateDirectory(folder);
        var script = Path.Combine(folder, "setup.sh");
        // The sleep means the check only passes if the launch waits for exit; the script records
        // its working directory and first argument.
        File.WriteAllText(script, "#!/bin/sh\nsleep 0.3; pwd > ran.txt; echo \"$1\" >> ran.txt\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
        Assert.True(LaunchProcess.LaunchProcessInLoggedInUserContext(script, "quiet"));
        Assert.Equal(new[] { folder, "quiet" }, File.ReadAllLines(Path.Combine(folder, "ran.txt")));
    }

    [Fact]
    public void NotificationData_RoundTripsAndRefusesBadInput()
    {
        var encoded = NotificationDataProcessing.EncodeNotificationData("Title", "Message", "Restart", ButtonAction.Restart, true, false);
        var decoded = NotificationDataProcessing.DecodeNotificationData(encoded);
        Assert.Equal(("Title", "Message", "Restart", ButtonAction.Restart, true, false),
            (decoded.Title, decoded.Message, decoded.ButtonText, decoded.ButtonAction, decoded.IsUpdateInstallInProgress, decoded.NoButton));

        // A blank message or empty button text makes encoding return empty.
        Assert.Equal(string.Empty, NotificationDataProcessing.EncodeNotificationData("Title", " ", "OK", ButtonAction.None, false, true));
        Assert.Equal(string.Empty, NotificationDataProcessing.EncodeNotificationData("Title", "Message", "", ButtonAction.None, false, true));
        Assert.Null(NotificationDataProcessing.DecodeNotificationData(""));
        // Empty input, non-base64 text and base64 of bytes that are not valid data all decode to
        // null rather than throwing.
        Assert.Null(NotificationDataProcessing.DecodeNotificationData("not base64!"));
        Assert.Null(NotificationDataProcessing.DecodeNotificationData(Convert.ToBase64String(new byte[] { 0x7b, 0x7b })));
    }
}
