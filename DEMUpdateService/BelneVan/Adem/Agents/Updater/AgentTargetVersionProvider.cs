namespace BelneVan.Adem.Agents.Updater;

using Microsoft.Win32;
using Core;

public interface IAgentTargetVersionProvider
{
    /// <summary>
    ///     The version the agent should run; null when none is set, and the newest one offered is taken.
    /// </summary>
    Version? GetTargetVersion();
}

/// <summary>
///     Reads the target version from the registry value AgentTargetVersion of the DEM key.
/// </summary>
public sealed class AgentTargetVersionProvider(ExecutionEnvironment env) : IAgentTargetVersionProvider
{
    public const string DemKeyPath = @"SOFTWARE\BelneVan\DEM";

    public Version? GetTargetVersion() => ReadVersion(env.RegistryHive, "AgentTargetVersion");

    public static Version? ReadVersion(RegistryHive hive, string name)
    {
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
        using var key = root.OpenSubKey(DemKeyPath);
        return Version.TryParse(key?.GetString(name, () => string.Empty), out var version) ? version : null;
    }
}
