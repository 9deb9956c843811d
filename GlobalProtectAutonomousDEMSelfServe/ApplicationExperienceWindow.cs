using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace GlobalProtectAutonomousDEMSelfServe;

/// <summary>
/// The base of the application's windows: the application's title, and a minimum size that
/// RegisterWindowMinMax applies to the window's presenter.
/// </summary>
public class ApplicationExperienceWindow : Window
{
    public ApplicationExperienceWindow()
    {
        Title = "GlobalProtect Autonomous DEM";
    }

    public double MinWindowWidth { get; set; }

    public double MinWindowHeight { get; set; }

    /// <summary>
    /// Keeps the window at least MinWindowWidth by MinWindowHeight (device-independent pixels).
    /// </summary>
    protected void RegisterWindowMinMax()
    {
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            var scale = Content?.XamlRoot?.RasterizationScale ?? 1.0;
            presenter.PreferredMinimumWidth = (int)(MinWindowWidth * scale);
            presenter.PreferredMinimumHeight = (int)(MinWindowHeight * scale);
        }
    }
}
