namespace LaunchProgressNotification
{
    /// <summary>
    /// The window that shows the stack of progress toasts.
    /// </summary>
    public interface IProgressToastsWindow
    {
        void Show();

        void Restore();

        void Minimise();

        void Close();

        /// <summary>
        /// Shows the average progress, 0 to 100, of the launches running.
        /// </summary>
        void UpdateProgressBar(int progressBarValue);
    }
}
