// Example (Windows only): drives the notifier as the native launcher does, for two launches on a
// WPF dispatcher thread: "Mail" completes, "Reports" fails; the window closes itself when the
// failed toast is closed with Close all.
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using LaunchProgressNotification;

static class Program
{
    [STAThread]
    static void Main()
    {
        var notifier = new ProgressNotifier();
        var dispatcher = Dispatcher.CurrentDispatcher;

        void After(double seconds, Action action) =>
            Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ => dispatcher.BeginInvoke(action));

        notifier.NotifyLaunch("1", "Mail", string.Empty);
        notifier.NotifyLaunch("2", "Reports", string.Empty);
        After(1, () => notifier.UpdateProgress("1", "Connecting...", 40));
        After(1.5, () => notifier.UpdateProgress("2", "Connecting...", 20));
        After(2, () => notifier.EnableDisableAbort("2", false));
        After(3, () => notifier.UpdateProgress("1", "Starting...", 90));
        After(4, () => notifier.NotifyLaunchComplete("1"));
        After(5, () => notifier.NotifyLaunchError("2", "The server could not be reached."));
        After(15, () => notifier.CloseAllLaunchCommand.Execute(null));
        After(16, () => dispatcher.InvokeShutdown());

        Dispatcher.Run();
    }
}
