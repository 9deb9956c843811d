using Microsoft.Win32;

namespace GlobalProtectAutonomousDEMSelfServe;

/// <summary>
/// Contains application settings that are speciifc and changeable during runtime.
/// </summary>
public sealed record RuntimeSettings(RegistryHive RegistryHive, TimeSpan RetentionPeriod, TimeSpan ChartDuration, bool ShowChartByDefault)
{
    #region Fields

    /// <summary>
    /// Three hours is used for both retention and chart duration when no debugger is attached.
    /// </summary>
    private static readonly TimeSpan DefaultRetentionPeriod = TimeSpan.FromHours(3);

    #endregion Fields

    #region Properties

    /// <summary>
    /// Gets the registry hive that gpadem DataCollectorService periodically writes to for
    /// recording the start and end of significant events that GlobalProtect SelfServe
    /// needs to know about.
    /// </summary>
    public RegistryHive RegistryHive { get; init; } = RegistryHive;

    public TimeSpan RetentionPeriod { get; } = RetentionPeriod;

    public TimeSpan ChartDuration { get; } = ChartDuration;

    public bool ShowChartByDefault { get; } = ShowChartByDefault;

    #endregion Properties

    #region Methods

    /// <summary>
    /// Under a debugger both periods shrink to 60 minutes and the chart shows by default; the hive
    /// is LocalMachine either way.
    /// </summary>
    public static RuntimeSettings Create() =>
        System.Diagnostics.Debugger.IsAttached ?
        new RuntimeSettings(RegistryHive.LocalMachine, TimeSpan.FromMinutes(60), TimeSpan.FromMinutes(60), true) :
        new RuntimeSettings(RegistryHive.LocalMachine, DefaultRetentionPeriod, DefaultRetentionPeriod, false);

    #endregion Methods
}
