/*
 * Runs the tray application that hosts two listeners: a local HTTP listener on a free loopback
 * port and a RabbitMQ listener. On startup it handles the launch argument, exits if another
 * instance is found, and then starts both listeners. The listeners report back through the static
 * Instance and UpdateListenerStatus, which refreshes the tray icon on the UI thread. Close hides
 * the tray icon, stops the RabbitMQ bus and ends the process.
 */
using Hardcodet.Wpf.TaskbarNotification;
using Ellavan.Core.ApiV1.MSA;
using Ellavan.Core.ApiV1.MSA.Entities;
using Ellavan.Core.MSA;
using System;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using Ellavan.Core.ApiV1.MSA.Listeners;
using System.Timers;

namespace Ellavan.Core.ApiV1.MSA
{
    public partial class MsaClient : Application

    {
        /// <summary>
        /// Set in the constructor so the listeners can reach the controller and
        /// UpdateListenerStatus without holding a reference to the application.
        /// </summary>
        public static MsaClient Instance;
        public MsaController MsaController;
        private NotifyIconViewModel TrayIconViewModel;
        private TaskbarIcon TaskbarIcon => (this.FindResource("NotifyIcon") as TaskbarIcon);
        private RabbitMqListener RabbitMqListener;
        private LocalhostListener LocalhostListener;


        public MsaClient()
        {
            Instance = this;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                MsaController = new MsaController();
                var args0 = e.Args != null && e.Args.Length > 0 ? e.Args[0] : null;
                // Only a leading dash is removed from the second argument, so arguments
                // "-launchmyle" and "-42" give args1 "42".
                var args1 = e.Args != null && e.Args.Length > 1 ? e.Args[1] : null;
                if (!String.IsNullOrWhiteSpace(args1) && args1.StartsWith("-"))
                {
                    args1 = args1.Substring(1);
                }

                // This runs before the instance check, so a second launch still opens the browser
                // before it exits.
                if (args0?.ToLower() == "-launchmyle")
                {
                    MsaController.LaunchBrowserWithAgentId(args1);
                }

                // Whether the search is limited to the current session comes from the computer
                // config; a missing value counts as false.
                if (ProcessManager.FindOtherInstances(MsaController.MsaConfig.msaComputerConfig.IsSessionSpecific.GetValueOrDefault()).Any())
                {
                    Close();
                    return;
                }


                // This must be assigned before the listeners start, because
                // LocalhostListener.Start calls UpdateListenerStatus, which uses the view model.
                TrayIconViewModel = TaskbarIcon.DataContext as NotifyIconViewModel;

                LocalhostListener = new LocalhostListener();
                LocalhostListener.Start();

                RabbitMqListener = new RabbitMqListener();

                // The RabbitMQ connection is started on a separate task so startup does not wait
                // for endpoint attempts; the local listener has already started synchronously.
                Task t = new Task(() => { RabbitMqListener.Start(); });
                t.Start();
            }
            catch (Exception ex)
            {
                Logger.Log("Log_MainFailure.txt", ex);
                Close();
            }
        }


        public void UpdateListenerStatus()
        {
            // Invoke marshals to the UI thread because the listeners call this from background
            // threads and timer callbacks.
            Dispatcher.Invoke(() =>
            {
                TrayIconViewModel.UpdateAvailability(RabbitMqListener?.IsConnected, RabbitMqListener?.SelfMessageTestSuccessful, LocalhostListener?.IsConnected, LocalhostListener?.Port);
            });
        }

        public void Close(ExitEventArgs e = null)
        {
            // Runs synchronously on the UI thread, so every cleanup step finishes before the
            // process is ended.
            Dispatcher.Invoke(() =>
            {
                try
                {
                    TaskbarIcon.Visibility = Visibility.Collapsed;
                    TaskbarIcon.Icon.Dispose();
                    TaskbarIcon.Dispose();
                }
                catch (Exception)
                {
                    //This is caused by DEvEXpress disposal method that is in the xaml it seems..Can't see why...Nevermind it is  intermittent 
                }

                try
                {
                    // If Close runs before the listener exists, for example when another instance
                    // was found, the exception from the null reference is swallowed here.
                    RabbitMqListener.Dispose();
                }
                catch (Exception)
                {
                }

                base.OnExit(e);
                // Ends the process with code -1 right after the base exit handling, whatever the
                // caller passed.
                Environment.Exit(-1);
            });
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Routes every normal shutdown through Close; the ExitEventArgs is not forwarded, so
            // base.OnExit receives null.
            Close();
        }



    }
}
