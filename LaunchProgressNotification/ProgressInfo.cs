/*
 * Holds the state of one launch toast and raises PropertyChanged on every set, so bound views
 * follow it. A toast starts in progress, with the Launching text, progress 0 and abort enabled.
 * SetActiveState and SetErrorState move it to its final status and turn abort off, while
 * SetAbortButtonState changes only the abort flag. The identity fields are fixed at construction.
 */
using System.ComponentModel;
using LaunchProgressNotification.Resources;

namespace LaunchProgressNotification
{
    /// <summary>
    /// One toast: the launch of one resource, its status and progress.
    /// </summary>
    public class ProgressInfo : INotifyPropertyChanged
    {
        public enum LaunchStatusOptions
        {
            InProgress,
            Success,
            Failure
        }

        private LaunchStatusOptions launchStatus = LaunchStatusOptions.InProgress;
        private string launchStatusDetails = ProgressNotificationResource.Launching;
        private int progressBarValue;
        private bool isAbortEnabled = true;

        public ProgressInfo(string transactionID, string resourceName, string iconPath)
        {
            this.TransactionID = transactionID;
            this.ResourceName = resourceName;
            this.IconPath = iconPath;
        }

        /// <summary>
        /// Raised even when a value is set to what it already was, since the setters do not
        /// compare.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public string TransactionID { get; }

        public string ResourceName { get; }

        public string IconPath { get; }

        public LaunchStatusOptions LaunchStatus
        {
            get { return this.launchStatus; }
            // The setter is private, so status changes only through SetActiveState and
            // SetErrorState.
            private set { this.launchStatus = value; this.OnPropertyChanged(nameof(LaunchStatus)); }
        }

        public string LaunchStatusDetails
        {
            get { return this.launchStatusDetails; }
            set { this.launchStatusDetails = value; this.OnPropertyChanged(nameof(LaunchStatusDetails)); }
        }

        public int ProgressBarValue
        {
            get { return this.progressBarValue; }
            // Stored as given, with no clamp to 0 to 100.
            set { this.progressBarValue = value; this.OnPropertyChanged(nameof(ProgressBarValue)); }
        }

        public bool IsAbortEnabled
        {
            get { return this.isAbortEnabled; }
            private set { this.isAbortEnabled = value; this.OnPropertyChanged(nameof(IsAbortEnabled)); }
        }

        /// <summary>
        /// The resource is launched: nothing is left to abort.
        /// </summary>
        public void SetActiveState()
        {
            this.LaunchStatus = LaunchStatusOptions.Success;
            this.LaunchStatusDetails = ProgressNotificationResource.Launched;
            this.IsAbortEnabled = false;
        }

        public void SetErrorState(string errorMessage)
        {
            this.LaunchStatus = LaunchStatusOptions.Failure;
            this.LaunchStatusDetails = errorMessage;
            this.IsAbortEnabled = false;
        }

        public void SetAbortButtonState(bool isEnabled)
        {
            // Leaves the status as it is, whatever it is.
            this.IsAbortEnabled = isEnabled;
        }

        /// <summary>
        /// Handlers run synchronously on the thread that set the property.
        /// </summary>
        private void OnPropertyChanged(string name) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
