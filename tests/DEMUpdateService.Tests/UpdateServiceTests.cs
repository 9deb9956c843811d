/*
 * Tests the agent updater in two ways. In-process, it runs against an appcast served on a free
 * loopback port, with fake target-version and launcher objects that record which installer would
 * start. As a process, it runs the built DEMUpdateService under mono, with a file-backed registry
 * folder, its own temp folder, and the appcast stubs first on PATH. The installed version is read
 * from the registry under DemKeyPath, under HKCU in-process and under the mono registry's
 * LocalMachine for the service runs.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using BelneVan.Adem.Agents.Core;
using BelneVan.Adem.Agents.Updater;
using Xunit;

public sealed class UpdateServiceTests
{
    /// <summary>
    /// Returns whatever target version it was built with; null means no target is set.
    /// </summary>
    private sealed class FakeTarget(Version? target) : IAgentTargetVersionProvider
    {
        public Version? GetTargetVersion() => target;
    }

    private sealed class FakeLauncher : IInstallerLauncher
    {
        /// <summary>
        /// Records each installer path instead of starting it.
        /// </summary>
        public readonly List<string> Launched = new();
        public void Launch(string installerPath) => Launched.Add(installerPath);
    }

    private static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static int FreePort()
    {
        // Binding port 0 makes the system pick an unused port. The listener is stopped again so
        // the test can serve on that port later.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    ///     Serves an appcast of versions 1.0.0 and 2.0.0 and their installers on 127.0.0.1.
    /// </summary>
    private static HttpListener ServeAppcast(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Any path other than the appcast gets "installer " plus the path, so a downloaded
                // agent-1.0.0.msi holds "installer /agent-1.0.0.msi". The enclosure URLs are
                // relative, so they resolve against the appcast's address.
                var body = context.Request.Url!.AbsolutePath == "/appcast.xml"
                    ? "<rss xmlns:sparkle=\"http://www.andymatuschak.org/xml-namespaces/sparkle\"><channel>" +
                      "<item><enclosure url=\"agent-1.0.0.msi\" sparkle:version=\"1.0.0\"/></item>" +
                      "<item><enclosure url=\"agent-2.0.0.msi\" sparkle:version=\"2.0.0\"/></item></channel></rss>"
                    : "installer " + context.Request.Url.AbsolutePath;
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
        return listener;
    }

    /// <summary>
    /// The DEM folder is where installers are saved, and the hive is CurrentUser to match
    /// SetInstalledVersion. The 200 ms span is short so that the retry test sees a retry within its
    /// polling.
    /// </summary>
    private static ExecutionEnvironment Environment(string dem, int port) =>
        new(dem, Path.Combine(dem, "bin"), RegistryHive.CurrentUser,
            new ExecutionEnvironment.Updater(new Uri($"http://127.0.0.1:{port}/appcast.xml"), TimeSpan.FromHours(1), TimeSpan.FromMilliseconds(200)));

    private static void SetInstalledVersion(string? version)
    {
        // Writes under HKCU, which is the hive Environment passes to the updater.
        using var key = Registry.CurrentUser.CreateSubKey(AgentTargetVersionProvider.DemKeyPath);
        if (version == null) key.DeleteValue("AgentVersion", false);
        else key.SetValue("AgentVersion", version);
    }

    /// <summary>
    /// Traced for the first case: the target 1.0.0 is chosen over the newer 2.0.0, downloaded into
    /// the DEM folder as agent-1.0.0.msi, and its path is handed to the launcher.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", null, "agent-1.0.0.msi")]   // the target, even if older
    [InlineData(null, "2.0.0", null)]                // installed already
    [InlineData("3.0.0", "1.0.0", null)]             // target not on offer
    public async Task Check_DownloadsAndLaunchesTheChosenVersion(string? target, string? installed, string? expected)
    {
        var port = FreePort();
        using var server = ServeAppcast(port);
        var dem = TempFolder();
        SetInstalledVersion(installed);
        var launcher = new FakeLauncher();

        await new AgentUpdater(NullLogger<AgentUpdater>.Instance, Environment(dem, port), new FakeTarget(target == null ? null : Version.Parse(target)), launcher)
            .Check(CancellationToken.None);

        if (expected == null)
        {
            Assert.Empty(launcher.Launched);
        }
        else
        {
            Assert.Equal(Path.Combine(dem, expected), Assert.Single(launcher.Launched));
            Assert.Equal("installer /" + expected, File.ReadAllText(launcher.Launched[0]));
        }
    }

    [Fact]
    public async Task Start_RetriesAnUnreachableAppcast()
    {
        var port = FreePort();
        SetInstalledVersion("1.0.0");
        var launcher = new FakeLauncher();
        using var stop = new CancellationTokenSource();
        var updater = new AgentUpdater(NullLogger<AgentUpdater>.Instance, Environment(TempFolder(), port), new FakeTarget(null), launcher);

        var running = updater.Start(stop.Token);
        await Task.Delay(600);
        Assert.Empty(launcher.Launched);

        using var server = ServeAppcast(port);
        for (var i = 0; i < 50 && launcher.Launched.Count == 0; i++) await Task.Delay(100);
        Assert.Single(launcher.Launched);

        stop.Cancel();
        await running; // a stop ends the loop without error
    }

    /// <summary>
    /// Five levels up from the test output folder, to the repository's stubs folder.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));

    private static void SetMachineValue(string registry, string key, string name, string value)
    {
        // Writes the value into the folder layout of mono's file-backed registry: the LocalMachine
        // folder, then one lower-case folder per part of the key path, each holding values.xml.
        var folder = Path.Combine(new[] { registry, "LocalMachine" }.Concat(key.ToLowerInvariant().Split('\\')).ToArray());
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "values.xml"), $"<values><value name=\"{name}\" type=\"string\">{value}</value></values>");
    }

    /// <summary>
    /// Each run gets a fresh registry folder and a fresh temp folder. The stubs/appcast/bin folder
    /// is put first on PATH so the service finds the programs there before any others.
    /// </summary>
    private static (int ExitCode, string Output, string Tmp) RunService(string folder, string? buildNumber, int waitMs = 30000, string? agentVersion = null)
    {
        var registry = TempFolder();
        var tmp = TempFolder();
        if (buildNumber != null) SetMachineValue(registry, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", buildNumber);
        if (agentVersion != null) SetMachineValue(registry, AgentTargetVersionProvider.DemKeyPath, "AgentVersion", agentVersion);

        var start = new ProcessStartInfo("mono", Path.Combine(folder, "DEMUpdateService.exe"))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder
        };
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
        start.EnvironmentVariables["TMPDIR"] = tmp;
        start.EnvironmentVariables["PATH"] = Path.Combine(Stubs, "appcast", "bin") + Path.PathSeparator + System.Environment.GetEnvironmentVariable("PATH");
        using var process = Process.Start(start)!;
        // Both output streams are read in the background before waiting, so a child that fills a
        // pipe cannot block. A run still going at waitMs is killed and reported with exit code -1,
        // which the tests read as still running.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(waitMs))
        {
            process.Kill();
            process.WaitForExit();
            return (-1, output.Result + error.Result, tmp);
        }
        return (process.ExitCode, output.Result + error.Result, tmp);
    }

    [Theory]
    [InlineData("17134", true)]
    [InlineData(null, true)]        // no version key at all
    [InlineData("build", false)]    // not a number: runs
    public void Service_DisablesItselfBelowBuild17763(string? buildNumber, bool disables)
    {
        // A disabling run is expected to end by itself, so it gets 30 s; a run that should keep
        // going is cut off after 4 s.
        var (exitCode, output, tmp) = RunService(AppContext.BaseDirectory, buildNumber, disables ? 30000 : 4000);
        var services = Path.Combine(tmp, "winapi-services.txt");
        if (disables)
        {
            Assert.Equal(0, exitCode);
            Assert.Contains("Failed OS compatibility check", output);
            // The disabling is observed in winapi-services.txt in the run's temp folder, which
            // must hold exactly this service name and setting.
            Assert.Equal("GlobalProtect Autonomous DEM Update Service\tstart=4", File.ReadAllText(services).Trim());
        }
        else
        {
            Assert.Equal(-1, exitCode); // still running
            Assert.False(File.Exists(services));
        }
    }

    private static string CopyServiceWithoutSettings()
    {
        var folder = TempFolder();
        // Leaves out every file ending in .Settings.json, so each test decides whether the service
        // has settings at all.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => !f.EndsWith(".Settings.json")))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }
        return folder;
    }

    [Fact]
    public void Service_InstallsTheNewestAgentFromTheAppcast()
    {
        var port = FreePort();
        var folder = CopyServiceWithoutSettings();
        // DemDirectory "." is resolved against the service folder, which is also the working
        // directory, and RetryDelay makes a failed appcast check retry after one second.
        File.WriteAllText(Path.Combine(folder, "DEMUpdateService.Settings.json"),
            $"{{ \"DemDirectory\": \".\", \"Updater\": {{ \"AppcastUrl\": \"http://127.0.0.1:{port}/appcast.xml\", \"RetryDelay\": \"00:00:01\" }} }}");
        // Serves the stub appcast on the chosen port as a separate process, which the finally
        // block kills.
        using var appcast = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "appcast", "serve.sh"), port.ToString()) { UseShellExecute = false })!;
        try
        {
            // Build 19045 passes the compatibility check, and with 1.0.0 installed and no target,
            // the newest version, 2.0.0, is expected to be installed within 8 s.
            var (exitCode, output, _) = RunService(folder, "19045", 8000, agentVersion: "1.0.0");

            Assert.Equal(-1, exitCode); // still running
            Assert.Contains("Started installer", output);
            Assert.StartsWith("BelneVan ADEM Agent 2.0.0 installed", File.ReadAllText(Path.Combine(folder, "agent-installed.txt")));
        }
        finally
        {
            appcast.Kill();
        }
    }

    [Fact]
    public void Service_WithoutItsSettingsFile_StopsAtStart()
    {
        var folder = CopyServiceWithoutSettings();

        // Uses the default 30 s wait; the service is expected to stop on its own with a nonzero
        // exit code and name the missing file.
        var (exitCode, output, _) = RunService(folder, "19045");
        Assert.NotEqual(0, exitCode);
        Assert.Contains("DEMUpdateService.Settings.json' was not found", output);
    }
}
