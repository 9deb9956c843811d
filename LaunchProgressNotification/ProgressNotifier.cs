/*
 * Drives a stack of WPF toast notifications, one per resource launch, with a shared summary row
 * and an overall progress bar, exposed to COM through IProgressNotifier. A host calls NotifyLaunch
 * to add a toast and open the window, then reports progress, completion or error by transaction
 * ID; each call looks the toast up in ProgressNotifications and ignores unknown IDs. A running sum
 * of per-toast progress, divided by the count of launches still running, gives the bar value sent
 * to the window. Bindable properties raise PropertyChanged, and commands route button clicks back
 * to abort, close or minimise.
 */
using CdfTrace;
using LaunchProgressNotification.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LaunchProgressNotification
{
    /// <summary>
    /// The fixed GUID gives COM clients a stable class ID, and ClassInterfaceType.None generates no
    /// class interface, so COM callers reach the object only through IProgressNotifier.
    /// </summary>
    [Guid("5585635D-1617-3079-983F-7DA3E3FD5573")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ProgressNotifier : IProgressNotifier, INotifyPropertyChanged
    {
        /// <summary>
        /// A completed launch's toast stays visible this many seconds before NotifyLaunchComplete's
        /// timer removes it.
        /// </summary>
        private const int ACTIVE_TOAST_SHOW_DURATION_SEC = 3;

        #region Private Members

        /// <summary>
        /// Sum of ProgressBarValue over the toasts; UpdateProgressBar swaps a toast's old value for
        /// its new one, so the sum stays current without rescanning the collection.
        /// </summary>
        private int progressBarValue;

        /// <summary>
        /// Launches started by NotifyLaunch and not yet ended by completion, error or abort; it is
        /// the divisor for the average progress and part of the minimise-button rule.
        /// </summary>
        private int launchesInProgress;

        /// <summary>
        /// Window given to the constructor, or null; when set, it is used instead of building a
        /// ProgressToastsStack.
        /// </summary>
        private IProgressToastsWindow progressToastsWindow;

        /// <summary>
        /// Window currently shown; null until the first NotifyLaunch, and set back to null once the
        /// last toast is removed.
        /// </summary>
        private IProgressToastsWindow progressToastsStack;

        /// <summary>
        /// Native abort handler set by RegisterLaunchAbortHandler; AbortLaunch calls it only when
        /// it is set.
        /// </summary>
        private AbortLaunchCallback abortLaunch;

        private Visibility minimiseButtonVisibility;
        private Visibility abortAllButtonVisibility;
        private Visibility hideAllButtonVisibility;
        private Visibility toastSummaryTextVisibility;

        #endregion //Private Members

        #region Public Members

        /// <summary>
        /// Raised by every property setter with the property's name, even when the value is
        /// unchanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Created in the constructor as RelayCommand wrappers around the private handlers; the
        /// abort and close commands expect a transaction ID as their parameter, while the others
        /// ignore theirs.
        /// </summary>
        public ICommand AbortLaunchCommand { get; private set; }

        public ICommand CloseNotificationCommand { get; private set; }

        public ICommand MinimiseNotificationCommand { get; private set; }

        public ICommand AbortAllLaunchCommand { get; private set; }

        public ICommand CloseAllLaunchCommand { get; private set; }

        public Visibility MinimiseButtonVisibility
        {
            get
            {
                return this.minimiseButtonVisibility;
            }

            set
            {
                this.minimiseButtonVisibility = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MinimiseButtonVisibility"));
            }
        }

        public Visibility ProgressToastSummaryVisibility
        {
            get
            {
                return this.progressToastSummaryVisibility;
            }

            set
            {
                this.progressToastSummaryVisibility = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgressToastSummaryVisibility"));
            }
        }

        public Visibility AbortAllButtonVisibility
        {
            get
            {
                return this.abortAllButtonVisibility;
            }

            set
            {
                this.abortAllButtonVisibility = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AbortAllButtonVisibility"));
            }
        }

        public Visibility CloseAllButtonVisibility
        {
            get
            {
                return this.closeAllButtonVisibility;
            }

            set
            {
                this.closeAllButtonVisibility = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CloseAllButtonVisibility"));
            }
        }

        public Visibility HideAllButtonVisibility
        {
            get 
            { 
                return this.hideAllButtonVisibility;
            }

            set
            {
                this.hideAllButtonVisibility = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HideAllButtonVisibility"));
            }
        }

        public Visibility AllResourcesLaunchedVisibility
        {
            get 
            {
                return this.allResourcesLaunchedVisibility;
            }

            set
            {
                this.allResourcesLaunchedVisibility = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("AllResourcesLaunchedVisibility"));
            }
        }

        public Visibility ToastSummaryTextVisibility
        {
            get
            {
                return this.toastSummaryTextVisibility;
            }

            set
            {
                this.toastSummaryTextVisibility = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ToastSummaryTextVisibility"));
            }
        }

        public string ToastSummaryText
        {
            get 
            { 
                return this.toastSummaryText;
            }

            set 
            {
                this.toastSummaryText = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ToastSummaryText"));
            }
        }

        public SolidColorBrush ToastSummaryColor
        {
            get
            {
                return this.toastSummaryColor;
            }

            set
            {
                this.toastSummaryColor = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ToastSummaryColor"));
            }
        }

        /// <summary>
        /// Newest toast comes first, because NotifyLaunch inserts at index 0; every lookup in this
        /// class matches on TransactionID.
        /// </summary>
        public ObservableCollection<ProgressInfo> ProgressNotifications { get; set; } = new ObservableCollection<ProgressInfo>();

        #endregion //Public Members

        /// <summary>
        /// Parameterless constructor, which COM activation needs; with no window given, the first
        /// launch builds a ProgressToastsStack bound to this instance.
        /// </summary>
        public ProgressNotifier() : this(null)
        {

        }

        /// <summary>
        /// Stores the optional window and wires each command to its handler; nothing is shown until
        /// NotifyLaunch.
        /// </summary>
        public ProgressNotifier(IProgressToastsWindow progressToastsWindow)
        {
            this.progressToastsWindow = progressToastsWindow;
            this.AbortLaunchCommand = new RelayCommand(AbortLaunch);
            this.CloseNotificationCommand = new RelayCommand(CloseNotification);
            this.MinimiseNotificationCommand = new RelayCommand(MinimiseNotification);
            this.AbortAllLaunchCommand = new RelayCommand(AbortAllLaunch);
            this.CloseAllLaunchCommand = new RelayCommand(CloseAllNotifications);
        }

        #region Public Methods

        public void NotifyLaunch(string transactionID, string resourceName, string iconPath)
        {
            Tracer.WriteLine(Category.Information, $"Notify Launch");

            ProgressInfo progressInfo = new ProgressInfo(transactionID, resourceName, iconPath);

            this.ProgressNotifications.Insert(0, progressInfo);

            // Only the first launch after the window was closed creates and shows it; later
            // launches reuse the open window.
            if (this.progressToastsStack == null)
            {
                this.progressToastsStack = this.progressToastsWindow ?? new ProgressToastsStack(this);
                this.progressToastsStack.Show();
            }
            
            this.ManageProgressToastSummaryForLaunchStart();

            this.launchesInProgress++;
            // Minimise is offered only while exactly one launch is running and exactly one toast
            // is shown; a second launch makes both counts 2 and collapses it.
            this.MinimiseButtonVisibility = (this.launchesInProgress == 1 && this.ProgressNotifications.Count == 1) ?
                                                    Visibility.Visible : Visibility.Collapsed;

            // The summary row appears only when two or more toasts are stacked.
            this.ProgressToastSummaryVisibility = this.ProgressNotifications.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            this.progressToastsStack.Restore();

            // Index 0 is the toast just inserted; this records 0 for it and sends the average over
            // the larger count, e.g. a sum of 60 over 2 launches showed 30, and with a third
            // launch shows 20.
            this.UpdateProgressBar(this.ProgressNotifications[0], 0);
        }

        /// <summary>
        /// Returns the summary to its launching state. It runs on every new launch, so it clears
        /// any finished or failed state left by earlier toasts.
        /// </summary>
        private void ManageProgressToastSummaryForLaunchStart()
        {
            this.ToastSummaryText = ProgressNotificationResource.LaunchingAllResources;
            this.ToastSummaryColor = new SolidColorBrush(Colors.Black);
            this.HideAllButtonVisibility = Visibility.Visible;
            this.ToastSummaryTextVisibility = Visibility.Visible;
            this.AllResourcesLaunchedVisibility = Visibility.Collapsed;

            this.AbortAllButtonVisibility = Visibility.Visible;
            this.CloseAllButtonVisibility = Visibility.Collapsed;
        }
        
        /// <summary>
        /// Re-evaluates the summary after a toast ends or is removed, and does nothing with one
        /// toast or none. The three checks run in order, so a later one can override an earlier
        /// one.
        /// </summary>
        private void ManageProgressToastSummaryForLaunchProgress()
        {
            // When every toast has failed, this shows the red failure text and swaps abort-all for
            // close-all.
            if (this.ProgressNotifications.All(p => p.LaunchStatus == ProgressInfo.LaunchStatusOptions.Failure) &&
                this.ProgressNotifications.Count > 1)
            {
                this.ToastSummaryText = ProgressNotificationResource.AllResourcesFailed;
                this.ToastSummaryColor = new SolidColorBrush(Colors.DarkRed);
                this.CloseAllButtonVisibility = Visibility.Visible;
                this.AbortAllButtonVisibility = Visibility.Collapsed;
            }

            // When every toast has succeeded, the all-launched banner replaces the summary text;
            // the text and colour themselves are left unchanged.
            if (this.ProgressNotifications.All(p => p.LaunchStatus == ProgressInfo.LaunchStatusOptions.Success) &&
                this.ProgressNotifications.Count > 1)
            {
                this.HideAllButtonVisibility = Visibility.Collapsed;
                this.ToastSummaryTextVisibility = Visibility.Collapsed;
                this.AllResourcesLaunchedVisibility = Visibility.Visible;
                this.CloseAllButtonVisibility = Visibility.Visible;
                this.AbortAllButtonVisibility = Visibility.Collapsed;
            }

            // Once nothing is running, one failure among several toasts is enough for the red
            // failure summary, even if the others succeeded.
            if (this.launchesInProgress == 0 && this.ProgressNotifications.Count > 1)
            {
                if (this.ProgressNotifications.Any(p => p.LaunchStatus == ProgressInfo.LaunchStatusOptions.Failure))
                {
                    this.ToastSummaryText = ProgressNotificationResource.AllResourcesFailed;
                    this.ToastSummaryColor = new SolidColorBrush(Colors.DarkRed);
                    this.CloseAllButtonVisibility = Visibility.Visible;
                    this.AbortAllButtonVisibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// An unknown ID is ignored; a value outside 0 to 100 still updates the message but leaves
        /// the progress unchanged.
        /// </summary>
        public void UpdateProgress(string transactionID, string message, int progressBarValue)
        {
            var notification = this.ProgressNotifications.FirstOrDefault(x => x.TransactionID == transactionID);

            if (notification != null)
            {
                notification.LaunchStatusDetails = message;
                this.UpdateProgressBar(notification, progressBarValue);
            }
        }

        /// <summary>
        /// An unknown ID returns before any counter changes.
        /// </summary>
        public void NotifyLaunchComplete(string transactionID)
        {
            var notification = this.ProgressNotifications.FirstOrDefault(x => x.TransactionID == transactionID);

            if (notification == null)
            {
                return;
            }

            // The decrement comes before UpdateProgressBar so the average covers only launches
            // still running: A at 100 and B at 20 give a sum of 120, and setting A to 0 leaves 20
            // over 1 launch, which shows 20.
            this.launchesInProgress--;

            this.progressToastsStack.Restore();
            this.UpdateProgressBar(notification, 0);
            notification.SetActiveState();
            this.MinimiseButtonVisibility = Visibility.Collapsed;
            this.ManageProgressToastSummaryForLaunchProgress();

            // DispatcherTimer ticks on the dispatcher of the thread that created it, so the
            // removal touches the bound collection there; stopping on the first tick makes it fire
            // once.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ACTIVE_TOAST_SHOW_DURATION_SEC) };
            
            timer.Tick += (s, e) =>
            {
                this.RemoveNotification(notification);
                timer.Stop();
            };

            timer.Start();
        }

        /// <summary>
        /// Marks the toast as failed, counts the launch as ended and removes its progress from the
        /// sum; no timer removes this toast, so it stays until a close command removes it.
        /// </summary>
        public void NotifyLaunchError(string transactionID, string errorMessage)
        {
            var notification = this.ProgressNotifications.FirstOrDefault(x => x.TransactionID == transactionID);

            if (notification != null)
            {
                notification.SetErrorState(errorMessage);
                this.progressToastsStack.Restore();
                this.MinimiseButtonVisibility = Visibility.Collapsed;
                this.launchesInProgress--;
                this.ManageProgressToastSummaryForLaunchProgress();
                this.ProgressToastSummaryVisibility = this.ProgressNotifications.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                this.UpdateProgressBar(notification, 0);
            }
        }

        /// <summary>
        /// AbortAllLaunch skips any toast whose IsAbortEnabled is false.
        /// </summary>
        public void EnableDisableAbort(string transactionID, bool isEnabled)
        {
            var notification = this.ProgressNotifications.FirstOrDefault(x => x.TransactionID == transactionID);

            if (notification != null)
            {
                notification.SetAbortButtonState(isEnabled);
            }
        }

        /// <summary>
        /// Any failure in the conversion is swallowed and leaves the previous handler, possibly
        /// none, in place.
        /// </summary>
        public void RegisterLaunchAbortHandler(IntPtr functionPtr)
        {
            try
            {
                // Turns the native function pointer into a managed delegate with the
                // AbortLaunchCallback signature.
                this.abortLaunch = (AbortLaunchCallback)Marshal.GetDelegateForFunctionPointer(functionPtr, typeof(AbortLaunchCallback));
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Calls the native handler, if one is registered, with the ID as a string, then counts the
        /// launch as ended, clears its progress from the sum and removes the toast at once.
        /// </summary>
        private void AbortLaunch(object transactionID)
        {
            this.abortLaunch?.Invoke(transactionID.ToString());
            var notification = this.ProgressNotifications.FirstOrDefault(x => x.TransactionID == transactionID.ToString());
            this.launchesInProgress--;
            this.UpdateProgressBar(notification, 0);
            this.RemoveNotification(notification);
        }

        private void AbortAllLaunch(object transactionId)
        {
            // The loop runs from the end because each abort removes its toast, which would shift
            // the indices of items not yet visited in a forward loop.
            for (int i = this.ProgressNotifications.Count - 1; i >= 0; --i)
            {
                if (this.ProgressNotifications[i].IsAbortEnabled)
                {
                    this.AbortLaunch(this.ProgressNotifications[i].TransactionID);
                }
            }
        }

        /// <summary>
        /// Removes the toast without changing the running count or the progress sum.
        /// </summary>
        private void CloseNotification(object transactionID)
        {
            var notification = this.ProgressNotifications.FirstOrDefault(x => x.TransactionID == transactionID.ToString());
            this.RemoveNotification(notification);
        }

        private void CloseAllNotifications(object transactionId)
        {
            // Walks backward for the same reason as AbortAllLaunch; removing the last toast closes
            // the window.
            for (int i = this.ProgressNotifications.Count - 1; i >= 0; --i)
            {
                this.RemoveNotification(this.ProgressNotifications[i]);
            }
        }

        private void MinimiseNotification(object windowState)
        {
            this.progressToastsStack?.Minimise();
        }

        /// <summary>
        /// Recomputes the summary and the button visibilities for the smaller stack after each
        /// removal.
        /// </summary>
        private void RemoveNotification(ProgressInfo notification)
        {
            this.ProgressNotifications.Remove(notification);
            this.ManageProgressToastSummaryForLaunchProgress();
            this.MinimiseButtonVisibility = (this.launchesInProgress == 1 && this.ProgressNotifications.Count == 1) ?
                                            Visibility.Visible : Visibility.Collapsed;
            this.ProgressToastSummaryVisibility = this.ProgressNotifications.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

            // Closing and dropping the empty window makes the next NotifyLaunch show a window
            // again, either a new stack or the injected one.
            if (this.ProgressNotifications.Count == 0)
            {
                this.progressToastsStack?.Close();
                this.progressToastsStack = null; // To ensure new stack on subsequent launches.
            }
        }

        private void UpdateProgressBar(ProgressInfo notification, int progressBarValue)
        {
            // Values outside 0 to 100 are ignored entirely, leaving both the toast and the sum
            // unchanged.
            if (progressBarValue < 0 || progressBarValue > 100)
            {
                return;
            }

            // Subtract the old value, store the new one and add it back: with a sum of 60 and A at
            // 40, updating A to 80 gives 60 - 40 + 80 = 100.
            this.progressBarValue -= notification.ProgressBarValue;
            notification.ProgressBarValue = progressBarValue;
            this.progressBarValue += notification.ProgressBarValue;

            // The division is an integer average, so with 2 running launches the 100 above shows
            // 50; with no launches running it sends 0 instead of dividing by zero.
            this.progressToastsStack.UpdateProgressBar(this.launchesInProgress == 0 ? 0 : this.progressBarValue / this.launchesInProgress);
        }

        #endregion

        /// <summary>
        /// The native function pointer must match this signature; it receives the transaction ID.
        /// </summary>
        private delegate void AbortLaunchCallback(string transactionID);

        /// <summary>
        /// These defaults keep the summary row, close-all and the all-launched banner hidden until
        /// the launch logic changes them.
        /// </summary>
        private Visibility progressToastSummaryVisibility = Visibility.Collapsed;

        private Visibility closeAllButtonVisibility = Visibility.Collapsed;

        private Visibility allResourcesLaunchedVisibility = Visibility.Collapsed;

        /// <summary>
        /// These match the text and colour that ManageProgressToastSummaryForLaunchStart sets on
        /// every launch.
        /// </summary>
        private string toastSummaryText = ProgressNotificationResource.LaunchingAllResources;

        private SolidColorBrush toastSummaryColor = new SolidColorBrush(Colors.Black);

    }
}
