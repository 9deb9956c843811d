/*
 * Runs the agent's update loop. Start calls Check, waits the check interval after a success and
 * the retry delay after a failure, and stops when the token is cancelled. Check compares the
 * target version from the provider, the installed AgentVersion from the same registry key, and the
 * item that Choose picks from the appcast that ReadAppcast parses. Only when the chosen version
 * differs from the installed one does Download save the installer and the launcher start it.
 */
namespace BelneVan.Adem.Agents.Updater;

using System.Net.Http;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Core;

/// <summary>
///     Keeps the agent at the version it should run: at each check it reads the appcast, and when the version
///     chosen from it differs from the installed one, downloads its installer into the DEM directory and
///     launches it. A failed check is logged and tried again after the retry delay.
/// </summary>
public sealed class AgentUpdater(ILogger<AgentUpdater> logger, ExecutionEnvironment env, IAgentTargetVersionProvider targetVersionProvider,
                                 IInstallerLauncher installerLauncher)
{
    /// <summary>
    /// Appcast enclosures carry their version in this XML namespace, so the attribute is matched by
    /// namespace as well as name.
    /// </summary>
    private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    private static readonly HttpClient Http = new();

    public sealed record AppcastItem(Version Version, Uri Url);

    public async Task Start(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Read again on every pass, not once before the loop.
            var delay = env.UpdaterConfig.CheckInterval;
            try
            {
                await Check(stoppingToken);
            }
            catch (Exception e) when (e is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                // The filter lets cancellation during shutdown propagate out of Start. Any other
                // failure is logged here, including an HttpClient timeout, whose
                // OperationCanceledException comes while the token is not cancelled.
                logger.LogError(e, "Update check failed - retries in {retryDelay}.", env.UpdaterConfig.RetryDelay);
                delay = env.UpdaterConfig.RetryDelay;
            }

            try
            {
                // A cancelled wait throws, which ends the loop at once instead of after the delay.
                await Task.Delay(delay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    public async Task Check(CancellationToken token)
    {
        var target = targetVersionProvider.GetTargetVersion();
        var installed = AgentTargetVersionProvider.ReadVersion(env.RegistryHive, "AgentVersion");
        var items = await ReadAppcast(token);
        // With target 2.1, only an item of exactly 2.1 is taken, even when 3.0 is offered. Version
        // equality counts components, so 2.1 does not match an item of 2.1.0.
        var chosen = Choose(items, target);

        if (chosen == null)
        {
            logger.LogInformation("The appcast offers no version to install (target {target}).", target?.ToString() ?? "newest");
            return;
        }

        // When AgentVersion is missing, installed is null and never equals a chosen version, so
        // the agent gets installed.
        if (chosen.Version == installed)
        {
            logger.LogInformation("The installed version {version} is the one to run.", installed);
            return;
        }

        logger.LogInformation("Updates the agent from {installed} to {version}.", installed?.ToString() ?? "none", chosen.Version);
        var installerPath = await Download(chosen, token);
        installerLauncher.Launch(installerPath);
    }

    /// <summary>
    ///     The item of the target version; with no target, the newest one.
    /// </summary>
    public static AppcastItem? Choose(IEnumerable<AppcastItem> items, Version? target) =>
        target != null ? items.FirstOrDefault(i => i.Version == target) : items.OrderByDescending(i => i.Version).FirstOrDefault();

    private async Task<AppcastItem[]> ReadAppcast(CancellationToken token)
    {
        using var response = await Http.GetAsync(env.UpdaterConfig.AppcastUrl, token);
        response.EnsureSuccessStatusCode();
        var document = XDocument.Parse(await response.Content.ReadAsStringAsync());

        // Enclosures without a parseable version or a url are skipped. A relative url resolves
        // against the appcast's own address.
        return document.Descendants("enclosure")
                       .Select(e => (Version: (string?)e.Attribute(Sparkle + "version"), Url: (string?)e.Attribute("url")))
                       .Where(e => Version.TryParse(e.Version, out _) && e.Url != null)
                       .Select(e => new AppcastItem(Version.Parse(e.Version!), new Uri(env.UpdaterConfig.AppcastUrl, e.Url!)))
                       .ToArray();
    }

    private async Task<string> Download(AppcastItem item, CancellationToken token)
    {
        Directory.CreateDirectory(env.DemDirectory);
        // Named after the url's last path segment; File.Create overwrites an earlier installer of
        // the same name.
        var path = Path.Combine(env.DemDirectory, Path.GetFileName(item.Url.LocalPath));

        using var response = await Http.GetAsync(item.Url, token);
        response.EnsureSuccessStatusCode();
        // The file is closed at the end of this block, before its path goes to the launcher.
        using (var file = File.Create(path))
        {
            await response.Content.CopyToAsync(file);
        }

        logger.LogInformation("Downloaded installer of {version} to '{path}'.", item.Version, path);
        return path;
    }
}
