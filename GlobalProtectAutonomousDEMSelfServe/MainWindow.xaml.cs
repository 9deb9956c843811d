/*
 * Shows the self-serve page in a window with a custom title bar, and ties the injected host's
 * lifetime to that window. The host is started on a code activation and stopped when the window
 * closes. The hostStarted flag is shared by both handlers: it stops the host from starting twice,
 * and it stops closing from acting on a host that never started.
 */
using GlobalProtectAutonomousDEMSelfServe.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinUIEx;

namespace GlobalProtectAutonomousDEMSelfServe;

public sealed partial class MainWindow
{
    #region Fields

    private readonly IHost host;

    private bool hostStarted;

    #endregion Fields

    #region Constructors

    public MainWindow(IHost host)
    {
        this.host = host;
        Logger = host.Services.GetRequiredService<ILogger<MainWindow>>();

        InitializeComponent();

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(titleBar);

        // The self-serve page fills the window below the title bar.
        var frame = new Frame();
        Grid.SetRow(frame, 1);
        // The cast throws unless the XAML root is a Grid. Row 0 sizes to its content and row 1
        // takes the remaining space, which is where the frame was placed.
        var root = (Grid)Content;
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(frame);
        frame.Navigate(typeof(SelfServePage));

        this.CenterOnScreen(1000, 700);
        MinWindowWidth = 800;
        MinWindowHeight = 500;
        RegisterWindowMinMax();
    }

    #endregion Constructors

    #region Properties

    private string Name => nameof(MainWindow);

    private ILogger Logger { get; }

    #endregion Properties

    #region Methods

    #region Event Handlers

    private async void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        if (hostStarted)
        {
            return;
        }
        if (args.WindowActivationState == WindowActivationState.CodeActivated)
        {
            try
            {
                // The flag is set before awaiting, so activations that arrive while StartAsync is
                // pending return early. It is reset on failure so that a later code activation can
                // retry.
                hostStarted = true;
                await host.StartAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "{name} caught error while being activated.", Name);
                hostStarted = false;
            }
        }
    }

    private async void OnClosed(object sender, WindowEventArgs args)
    {
        if (!hostStarted)
        {
            return;
        }
        try
        {
            var svc = host.Services.GetService<SelfServePageModel>();

            // The page model is disposed before the host stops, and the SVG cache is cleared only
            // after StopAsync completes.
            svc?.Dispose();
            await host.StopAsync();
            App.Instance.Svgs.Clear();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "{name} caught error after it was closed -ignored.", Name);
        }
    }

    #endregion Event Handlers

    #endregion Methods
}
