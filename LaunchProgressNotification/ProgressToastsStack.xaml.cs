using System;
using System.Windows;

namespace LaunchProgressNotification
{
    /// <summary>
    /// The window of progress toasts, at the bottom right of the work area, bound to the notifier.
    /// </summary>
    public partial class ProgressToastsStack : Window, IProgressToastsWindow
    {
        public ProgressToastsStack(ProgressNotifier notifier)
        {
            this.InitializeComponent();
            this.DataContext = notifier;
            this.SizeChanged += (s, e) => this.PlaceAtBottomRight();
            // A close from the title bar or the taskbar takes the close-all path: the notifier then
            // closes this window itself and builds a new one for the next launch.
            this.Closing += (s, e) =>
            {
                if (notifier.ProgressNotifications.Count > 0)
                {
                    e.Cancel = true;
                    this.Dispatcher.BeginInvoke(new Action(() => notifier.CloseAllLaunchCommand.Execute(null)));
                }
            };
        }

        public void Restore()
        {
            this.WindowState = WindowState.Normal;
            this.PlaceAtBottomRight();
        }

        public void Minimise()
        {
            this.WindowState = WindowState.Minimized;
        }

        public void UpdateProgressBar(int progressBarValue)
        {
            this.OverallProgress.Value = progressBarValue;
        }

        private void PlaceAtBottomRight()
        {
            var area = SystemParameters.WorkArea;
            this.Left = area.Right - this.ActualWidth - 8;
            this.Top = area.Bottom - this.ActualHeight - 8;
        }
    }
}
