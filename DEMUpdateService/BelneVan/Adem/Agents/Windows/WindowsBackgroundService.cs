/*
 * Runs as the host's background worker. At start it reads the Windows build number from the
 * registry. If the build is too old, it turns off the update service's automatic start through the
 * Service Control Manager, waits ten seconds so logs can be sent, and exits the process with code
 * 0. Otherwise it resolves AgentUpdater and awaits its Start with the host's stopping token. Any
 * exception is logged and ends the process with code 1.
 */
namespace BelneVan.Adem.Agents.Windows;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Core;
using Updater;

public sealed class WindowsBackgroundService(IServiceProvider serviceProvider, ILogger<WindowsBackgroundService> logger) : BackgroundService
{
    public static string Name = "GlobalProtect ADEM Updater";
    private readonly IServiceProvider _serviceProvider = serviceProvider;
    private ILogger<WindowsBackgroundService> Logger { get; } = logger;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            this.Logger.LogInformation("Service started.", DateTime.UtcNow);

            if (!this.IsWin10Release1809OrLater())
            {
                this.DisableUpdaterService();

                this.Logger.LogWarning("Failed OS compatibility check. The service will now exit.");
                // Sleep to allow log event(s) to be delivered to the cloud.
                Thread.Sleep(10000);
                Environment.Exit(0);
            }

            // GetService returns null when AgentUpdater is not registered. The coalescing throw
            // turns that into an exception, which the catch below handles by exiting with code 1.
            await (this._serviceProvider.GetService<AgentUpdater>()
                    ?? throw new NotImplementedException("Unable to resolve dependent service 'AgentUpdater'."))
                .Start(stoppingToken);

            this.Logger.LogInformation("Service stopped gracefully.", DateTime.UtcNow);
        }
        catch (Exception e)
        {
            this.Logger.LogError(e, "Service stopped forcibly by error '{message}'.", e.Message);
            Environment.Exit(1);
        }
    }

    private bool IsWin10Release1809OrLater()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        // An unreadable CurrentVersion key is treated as an unsupported OS.
        if (key == null)
        {
            return false;
        }

        string currentBuildNumber = key.GetString("CurrentBuildNumber", () => string.Empty);
        // The fallback gives an empty string when CurrentBuildNumber is absent, and that case
        // passes the check.
        if (currentBuildNumber == string.Empty)
        {
            return true; // Value not found so let FW go.
        }

        // Win10 1809 or Win Server 2019 has a special BuildLabEx value of d18.rs5_release.180914-1434
        int buildNumberInt = 0;
        // Only a numeric build below 17763 fails. For example, "17134" returns false, while
        // "17763", "19045" and a non-numeric value all return true.
        if (int.TryParse(currentBuildNumber, out buildNumberInt) && buildNumberInt < 17763)
        {
            return false;
        }

        return true;
    }

    private void DisableUpdaterService()
    {
        uint accessType = 1u;
        IntPtr managerHandle = WinApi.OpenSCManager(null, null, accessType);
        // On failure there is no handle, so nothing needs closing before returning.
        if (managerHandle == IntPtr.Zero)
        {
            this.Logger.LogWarning("Failed opening SCM.");
            return;
        }

        accessType = WinApi.SERVICE_CHANGE_CONFIG;
        // Only change-config access is requested, which is all ChangeServiceConfigW needs.
        IntPtr serviceHandle = WinApi.OpenService(managerHandle, "GlobalProtect Autonomous DEM Update Service", accessType);
        if (serviceHandle == IntPtr.Zero)
        {
            this.Logger.LogWarning("Failed opening GlobalProtect Autonomous DEM Update Service.");
        }
        else
        {
            // SERVICE_NO_CHANGE keeps the service type and error control, and the null arguments
            // leave the path, group, dependencies, account and display name unchanged. Only the
            // start type becomes disabled.
            if (!WinApi.ChangeServiceConfigW(
                    serviceHandle,
                    WinApi.SERVICE_NO_CHANGE,
                    WinApi.SERVICE_DISABLED,
                    WinApi.SERVICE_NO_CHANGE,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null
                ))
            {
                this.Logger.LogWarning("ChangeServiceConfigW() failed.");
            }

            WinApi.CloseServiceHandle(serviceHandle);
        }

        // The manager handle is closed on both branches, after any service handle opened from it.
        WinApi.CloseServiceHandle(managerHandle);
    }
}
