/*
 * Holds tooltip state for one measurement snapshot; the toolkit generates Valid, Timestamp and
 * Severity properties that raise change notifications, and Prepare refreshes them along with three
 * row models.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using BelneVan.Adem.Agents.SelfServe.Models;

namespace GlobalProtectAutonomousDEMSelfServe.ViewModels;

[INotifyPropertyChanged]
public sealed partial class TooltipModel
{
    [ObservableProperty] private bool valid;

    [ObservableProperty] private DateTime timestamp;

    [ObservableProperty] private SeverityType severity;

    public TooltipRowModel RowFirst { get; } = new();

    public TooltipRowModel RowSecond { get; } = new();

    public TooltipRowModel RowThird { get; } = new();

    /// <summary>
    /// Takes only the snapshot's timestamp, sets severity back to Unknown and clears all three
    /// rows, leaves Valid unchanged, and always returns true.
    /// </summary>
    public bool Prepare(AnalyticMeasurementSnapshot measurement)
    {
        this.Timestamp = measurement.Timestamp;

        this.Severity = SeverityType.Unknown;
        this.RowFirst.Reset();
        this.RowSecond.Reset();
        this.RowThird.Reset();

        return true;
    }
}
