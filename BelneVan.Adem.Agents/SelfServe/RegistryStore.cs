namespace BelneVan.Adem.Agents.SelfServe;

using Microsoft.Win32;
using BelneVan.Adem.Agents.Core;

public interface IGlobalProtectProperties
{
    enum TunnelStatusType
    {
        Unknown,
        Up,
        Down,
        Connecting
    }

    TunnelStatusType TunnelStatus { get; }
}

/// <summary>
///     The registry values that the DEM agent and GlobalProtect write for the self-serve programs (layout in
///     the README). A value that is missing or unreadable reads as null (Unknown for the tunnel status).
/// </summary>
public sealed class RegistryStore(RegistryHive hive)
{
    public const string DemKeyPath = @"SOFTWARE\BelneVan\DEM";
    public const string GlobalProtectKeyPath = @"SOFTWARE\BelneVan\GlobalProtect";

    public DemProperties Dem { get; } = new(hive);

    public GlobalProtectProperties GlobalProtect { get; } = new(hive);

    private static string? Read(RegistryHive hive, string path, string name)
    {
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
        using var key = root.OpenSubKey(path);
        var value = key?.GetString(name, () => string.Empty);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static TimeSpan? ReadMinutes(RegistryHive hive, string name) =>
        int.TryParse(Read(hive, DemKeyPath, name), out var minutes) && minutes >= 0 ? TimeSpan.FromMinutes(minutes) : null;

    public sealed class DemProperties(RegistryHive hive)
    {
        /// <summary>SelfServeEnabled: 1 enables self-serve, 0 disables it.</summary>
        public bool? SelfServeEnabled => int.TryParse(Read(hive, DemKeyPath, nameof(SelfServeEnabled)), out var v) ? v != 0 : null;

        /// <summary>LastPollTime: the last time the DEM portal was reached, ISO 8601, read as UTC.</summary>
        public DateTime? LastPollTime =>
            DateTime.TryParse(Read(hive, DemKeyPath, nameof(LastPollTime)), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
                ? t
                : null;

        /// <summary>PortalConnectivitySuppressionPeriod, in minutes.</summary>
        public TimeSpan? PortalConnectivitySuppressionPeriod => ReadMinutes(hive, nameof(PortalConnectivitySuppressionPeriod));

        /// <summary>NotificationExpirationPeriod, in minutes.</summary>
        public TimeSpan? NotificationExpirationPeriod => ReadMinutes(hive, nameof(NotificationExpirationPeriod));
    }

    public sealed class GlobalProtectProperties(RegistryHive hive) : IGlobalProtectProperties
    {
        /// <summary>TunnelStatus: Up, Down or Connecting.</summary>
        public IGlobalProtectProperties.TunnelStatusType TunnelStatus =>
            Enum.TryParse<IGlobalProtectProperties.TunnelStatusType>(Read(hive, GlobalProtectKeyPath, nameof(TunnelStatus)), true, out var status)
                ? status
                : IGlobalProtectProperties.TunnelStatusType.Unknown;
    }
}
