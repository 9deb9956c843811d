/*
 * Exercises the ConfigurationWizard assembly in three ways: the private
 * Program.IsStorefrontPolicyAvailable check through reflection against per-user registry values,
 * the wizard form's methods and its Cancel button in-process, and the built executable run under
 * mono with a store policy set. The policy tests write under HKCU\SOFTWARE\Policies and delete
 * that whole tree before and after, so any other values stored there are removed as well.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ConfigurationWizard;
using Microsoft.Win32;
using Xunit;

public class ConfigurationWizardTests
{
    /// <summary>
    /// Program is looked up by name so its non-public members can be reached by reflection; if the
    /// name no longer matches, GetType gives null and every test that uses it fails with a null
    /// reference.
    /// </summary>
    private static readonly Type ProgramType = typeof(ConfigurationWizBase).Assembly.GetType("ConfigurationWizard.Program");
    private const string SitesPath = @"Software\Policies\Obrotro\Receiver\Sites";

    /// <summary>
    /// Calls the program's own nested NativeMethods, so the session number matches the one the code
    /// under test computes. The out parameter comes back in args[1], and its placeholder must be a
    /// uint (0u) to match the method's signature.
    /// </summary>
    private static uint SessionId()
    {
        var native = ProgramType.GetNestedType("NativeMethods", BindingFlags.NonPublic);
        var process = native.GetMethod("GetCurrentProcess").Invoke(null, null);
        var pid = native.GetMethod("GetProcessId").Invoke(null, new[] { process });
        var args = new object[] { pid, 0u };
        Assert.True((bool)native.GetMethod("ProcessIdToSessionId").Invoke(null, args));
        return (uint)args[1];
    }

    /// <summary>
    /// With false as the second argument, a missing tree is not an error, so this also works before
    /// any policy exists.
    /// </summary>
    private static void ClearPolicies() => Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Policies", false);

    /// <summary>
    /// The first case sets nothing. The session cases use the value name Storefronts. The sites
    /// cases show that names store0 to store9 count and store10 does not, and that an empty value
    /// counts in neither location.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, false)]
    [InlineData("session", "Storefronts", "https://store.example/Citrix", true)]
    [InlineData("session", "Storefronts", "", false)]
    [InlineData("sites", "store0", "https://store.example", true)]
    [InlineData("sites", "store9", "https://store.example", true)]
    [InlineData("sites", "store10", "https://store.example", false)]
    [InlineData("sites", "store3", "", false)]
    public void StorefrontPolicy_IsFoundInEitherLocation(string location, string name, string value, bool expected)
    {
        ClearPolicies();
        if (location != null)
        {
            // For session 1, for example, this gives SOFTWARE\Policies\Obrotro\1\User\Receiver.
            var path = location == "sites" ? SitesPath : $@"SOFTWARE\Policies\Obrotro\{SessionId()}\User\Receiver";
            using (var key = Registry.CurrentUser.CreateSubKey(path))
                key.SetValue(name, value);
        }

        // The result is read before clearing, and clearing comes before the assert, so a failing
        // case still leaves no values behind for the next one.
        var available = (bool)ProgramType.GetMethod("IsStorefrontPolicyAvailable", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        ClearPolicies();
        Assert.Equal(expected, available);
    }

    [Fact]
    public void Wizard_ArgumentMethodsChangeTheWindow()
    {
        // Show is needed because a control's Visible reads false while its form is hidden. Find
        // searches direct children only, and Single fails if the name is missing or appears twice.
        using (var wizard = new ConfigurationWizBase())
        {
            wizard.Show();
            Control Find(string name) => wizard.Controls.Find(name, false).Single();
            Assert.Equal("Obrotro Receiver", wizard.Text);
            Assert.False(Find("FirstPage_Warning").Visible);
            Assert.True(Find("DoNotShow").Visible);
            Assert.Equal("Don't show this text again", Find("DoNotShow").Text);

            wizard.setSSPTitle();
            wizard.SetFirstTime();
            wizard.HideCheckBox();

            Assert.Equal("Add Account", wizard.Text);
            Assert.True(Find("FirstPage_Warning").Visible);
            var warning = Find("FirstPage_Warning");
            Assert.StartsWith("You are performing a first time", warning.Text);
            // the whole text fits its box, above the check box
            Assert.True(TextRenderer.MeasureText(warning.Text, warning.Font, new System.Drawing.Size(warning.Width, 0), TextFormatFlags.WordBreak).Height <= warning.Height);
            Assert.True(warning.Bottom <= Find("DoNotShow").Top);
            Assert.False(Find("DoNotShow").Visible);
        }
    }

    /// <summary>
    /// Application.Run is given its own STA thread, which WinForms requires. BeginInvoke queues the
    /// click until after Shown has finished. IsBackground keeps a wizard that never closes from
    /// holding the test process open, while Join bounds the wait at 20 seconds.
    /// </summary>
    [Fact]
    public void Wizard_CancelEndsTheApplicationRun()
    {
        // Esc clicks the form's CancelButton; the program shows the wizard with Application.Run.
        var thread = new System.Threading.Thread(() =>
        {
            var wizard = new ConfigurationWizBase();
            wizard.Shown += (sender, e) => wizard.BeginInvoke(new Action(((Button)wizard.CancelButton).PerformClick));
            Application.Run(wizard);
        }) { IsBackground = true };
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(20000), "the wizard is still open after Cancel");
    }

    [Fact]
    public void Program_WithAStorePolicy_EndsWithoutAWindowAndTracesWhy()
    {
        // The program is started with TMPDIR set to this fresh folder, so its trace file can be
        // found here and no earlier run's trace is read.
        var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(temp);
        // Any storeN name from store0 to store9 would do, according to the theory above.
        using (var key = Registry.CurrentUser.CreateSubKey(SitesPath))
            key.SetValue("store1", "https://store.example");
        try
        {
            // Runs the built executable from the test output folder under mono, as a separate
            // process with its own Main.
            var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "ConfigurationWizard.exe")) { UseShellExecute = false };
            start.EnvironmentVariables["TMPDIR"] = temp;
            using (var process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(20000));
                Assert.Equal(0, process.ExitCode);
            }

            var trace = File.ReadAllText(Path.Combine(temp, "ConfigurationWizard.txt"));
            // Both trace lines are required: the first shows the policy was found in the Sites
            // key, and the second shows the window was skipped because of it.
            Assert.Contains(@"IsStorefrontPolicyAvailable is set to true. Location HKCU\Software\Policies\Obrotro\Receiver\Sites", trace);
            Assert.Contains("ShowAddAccWindow returns false,so not launching the Add Account Dialog", trace);
        }
        finally
        {
            ClearPolicies();
        }
    }
}
