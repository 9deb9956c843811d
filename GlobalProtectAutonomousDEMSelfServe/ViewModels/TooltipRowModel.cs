using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GlobalProtectAutonomousDEMSelfServe.ViewModels;

/// <summary>
/// One row of the chart's tooltip: a name, a value coloured by its status, and a description.
/// </summary>
[INotifyPropertyChanged]
public sealed partial class TooltipRowModel
{
    [ObservableProperty] private bool valid;

    [ObservableProperty] private string name = string.Empty;

    [ObservableProperty] private string value = string.Empty;

    [ObservableProperty] private string description = string.Empty;

    [ObservableProperty] private StatusType status = StatusType.Unknown;

    public void Reset()
    {
        Valid = false;
        Name = string.Empty;
        Value = string.Empty;
        Description = string.Empty;
        Status = StatusType.Unknown;
    }
}
