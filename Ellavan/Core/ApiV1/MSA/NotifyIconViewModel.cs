/*
 * View model for a tray notify icon. UpdateAvailability turns nullable connection flags into two
 * status strings and an icon path. Each property setter raises PropertyChanged only when its value
 * changes, so bound views refresh only on real updates. Each command property builds a new
 * DelegateCommand on every get: one opens a config file in Notepad, one runs an acronym change on
 * another thread, and one shuts the application down.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Ellavan.Core.ApiV1.MSA.Entities;

namespace Ellavan.Core.ApiV1.MSA
{
    public class NotifyIconViewModel : INotifyPropertyChanged
    {
        private String _Path;
        private String _RabbitMqStatus;
        private String _LocalHostStatus;

        public event PropertyChangedEventHandler PropertyChanged;

        public NotifyIconViewModel()
        {
            // All-null input gives "RabbitMQ ...", "LocalhostService Off" and the yellow icon.
            UpdateAvailability(null, null, null, null);
        }

        public String Path
        {
            get => _Path;
            set
            {
                // The string equality check skips the notification when the same text is assigned
                // again.
                if (_Path == value) return;
                _Path = value;
                RaisePropertyChanged("Path");
            }
        }

        public String RabbitMqStatus
        {
            get => _RabbitMqStatus;
            set
            {
                if (_RabbitMqStatus == value) return;
                _RabbitMqStatus = value;
                RaisePropertyChanged("RabbitMqStatus");
            }
        }

        public String LocalHostStatus
        {
            get => _LocalHostStatus;
            set
            {
                if (_LocalHostStatus == value) return;
                _LocalHostStatus = value;
                RaisePropertyChanged("LocalHostStatus");
            }
        }

        internal void RaisePropertyChanged(String prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        public void UpdateAvailability(bool? RabbitMQListenerConnected, bool? RabbitMqSelfMessageTestSuccessful, bool? LocalHostListenerConnected, int? LocalHostListenerPort)
        {
            if (RabbitMQListenerConnected != null)
            {
                if (RabbitMQListenerConnected == true)
                    RabbitMqStatus = $"RabbitMQ Reachable...";
                // The self-test result is read only when the connected flag is non-null, and it
                // overwrites the "Reachable" text. If connected is false and the test did not
                // succeed, RabbitMqStatus keeps its previous value.
                if (RabbitMqSelfMessageTestSuccessful == true)
                    RabbitMqStatus = "RabbitMQ Online";
            }
            else
                RabbitMqStatus = "RabbitMQ ...";

            LocalHostStatus = LocalHostListenerConnected == true ? $"LocalhostService Online : http://localhost:{LocalHostListenerPort}" : "LocalhostService Off";

            // Yellow is used only when both flags are null. Otherwise the color depends only on
            // the RabbitMQ flag, so a running localhost listener with RabbitMQ false or null still
            // shows red.
            if (RabbitMQListenerConnected == null && LocalHostListenerConnected == null)
            {
                UpdateAvailabilityIcon(IconColor.Yellow);
                return;
            }

            if (RabbitMQListenerConnected == true)
            {
                UpdateAvailabilityIcon(IconColor.Green);
            }
            else
                UpdateAvailabilityIcon(IconColor.Red);
        }

        /// <summary>
        /// A color with no matching case leaves Path unchanged. UpdateAvailability requests only
        /// Yellow, Green and Red.
        /// </summary>
        private void UpdateAvailabilityIcon(IconColor iconColor)
        {
            switch (iconColor)
            {
                case IconColor.Green:
                    Path = "../Images/LogoGreen.ico";
                    break;
                case IconColor.Red:
                    Path = "../Images/LogoRed.ico";
                    break;
                case IconColor.Grey:
                    Path = "../Images/LogoGrey.ico";
                    break;
                case IconColor.Orange:
                    Path = "../Images/LogoOrange.ico";
                    break;
                case IconColor.Yellow:
                    Path = "../Images/LogoYellow.ico";
                    break;
            }
        }

        public ICommand ShowConfigCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () => { Process.Start("notepad.exe", MsaConfigManager.cDriveBranetroRootPath + "\\" + MsaComputerConfig.FileName); }
                };
            }
        }

        public ICommand ConfigureClinicAcronym
        {
            get
            {
                return new DelegateCommand
                {
                    CommandAction = () =>
                    {
                        // Starting a new thread lets the command return without waiting for
                        // ChangeAcronym to finish.
                        new Thread(() => { MsaClient.Instance.MsaController.ChangeAcronym(true); }).Start();
                    }
                };
            }
        }

        public ICommand ExitApplicationCommand
        {
            get
            {
                return new DelegateCommand { CommandAction = () => Application.Current.Shutdown() };
            }
        }
    }
}
