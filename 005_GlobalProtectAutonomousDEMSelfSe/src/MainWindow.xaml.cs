using GlobalProtectAutonomousDEMSelfServe.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;

namespace GlobalProtectAutonomousDEMSelfServe;

public sealed partial class MainWindow
{
    #region Fields

    private readonly IHost host;

    private bool hostStarted;

    #endregion Fields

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
        // Only an activation made from code starts the host; activations of any other state are
        // ignored until then.
        if (args.WindowActivationState == WindowActivationState.CodeActivated)
        {
            try
            {
                // Set before the await so a second activation during startup cannot start the host
                // twice; it is reset on failure so a later activation can retry.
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
            // The page model is disposed before the host stops its hosted services.
            var svc = host.Services.GetService<SelfServePageModel>();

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
