namespace BelneVan.Adem.Agents.Updater;

using System.Diagnostics;
using Microsoft.Extensions.Logging;

public interface IInstallerLauncher
{
    void Launch(string installerPath);
}

/// <summary>
///     Starts a downloaded installer without waiting for it: an .msi through Windows Installer, quietly;
///     anything else as a program.
/// </summary>
public sealed class InstallerLauncher(ILogger<InstallerLauncher> logger) : IInstallerLauncher
{
    public void Launch(string installerPath)
    {
        var startInfo = Path.GetExtension(installerPath).Equals(".msi", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("msiexec.exe", $"/i \"{installerPath}\" /qn")
            : new ProcessStartInfo(installerPath);
        startInfo.UseShellExecute = false;
        startInfo.WorkingDirectory = Path.GetDirectoryName(installerPath) ?? string.Empty;

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Failed to start installer '{installerPath}'.");
        logger.LogInformation("Started installer '{installerPath}' as process {processId}.", installerPath, process.Id);
    }
}
