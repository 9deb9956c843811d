// Stand-in for the Windows toast API (Microsoft.Toolkit.Uwp.Notifications and
// Windows.UI.Notifications need WinRT, which is not here): the members the tray calls. A toast is
// a small window at the bottom right of the screen showing its text; a click on it raises
// ToastNotificationManagerCompat.OnActivated with the toast's arguments and closes it. It closes
// by itself at its expiration time, and a toast with the tag of one still shown takes its place.
// Windows are made on the thread that first used ToastNotificationManagerCompat (the UI thread).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Windows.UI.Notifications;

namespace Windows.UI.Notifications
{
    public sealed class ToastNotification
    {
        internal ToastNotification(string[] texts, string arguments)
        {
            Texts = texts;
            Arguments = arguments;
        }

        internal string[] Texts { get; }

        internal string Arguments { get; }

        public string Tag { get; set; } = string.Empty;

        public DateTimeOffset? ExpirationTime { get; set; }
    }
}

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public sealed class ToastNotificationActivatedEventArgsCompat : EventArgs
    {
        internal ToastNotificationActivatedEventArgsCompat(string argument) => Argument = argument;

        public string Argument { get; }
    }

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    /// <summary>
    ///     Toast arguments: key=value pairs joined by ';', each part escaped.
    /// </summary>
    public sealed class ToastArguments : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();

        public void Add(string key, string value) => pairs.Add(new KeyValuePair<string, string>(key, value));

        public static ToastArguments Parse(string toastArgumentsStr)
        {
            var arguments = new ToastArguments();
            foreach (var part in (toastArgumentsStr ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = part.IndexOf('=');
                arguments.Add(Uri.UnescapeDataString(i < 0 ? part : part.Substring(0, i)), i < 0 ? string.Empty : Uri.UnescapeDataString(part.Substring(i + 1)));
            }
            return arguments;
        }

        /// <summary>
        /// Uri.EscapeDataString escapes more characters than the toolkit's argument format does, so
        /// the same pairs give a different string than the toolkit would, though Parse here reads
        /// it back.
        /// </summary>
        public override string ToString() =>
            string.Join(";", pairs.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => pairs.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ToastContentBuilder
    {
        private readonly List<string> texts = new List<string>();
        private readonly ToastArguments arguments = new ToastArguments();

        public ToastContentBuilder AddText(string text)
        {
            texts.Add(text);
            return this;
        }

        public ToastContentBuilder AddArgument(string key, string value)
        {
            arguments.Add(key, value);
            return this;
        }

        public void Show(Action<ToastNotification> customize)
        {
            var toast = new ToastNotification(texts.ToArray(), arguments.ToString());
            customize?.Invoke(toast);
            ToastNotificationManagerCompat.Show(toast);
        }
    }

    public static class ToastNotificationManagerCompat
    {
        private static readonly Control UiThread = CreateUiThreadControl();
        private static readonly Dictionary<string, Form> Shown = new Dictionary<string, Form>();

        /// <summary>
        /// Raised on the thread that made the toast windows, after the clicked window has closed.
        /// The toolkit raises OnActivated on a background thread.
        /// </summary>
        public static event OnActivated OnActivated;

        private static Control CreateUiThreadControl()
        {
            var control = new Control();
            control.CreateControl();
            return control;
        }

        internal static void Show(ToastNotification toast) => UiThread.BeginInvoke(new Action(() => ShowWindow(toast)));

        private static void ShowWindow(ToastNotification toast)
        {
            if (toast.Tag.Length > 0 && Shown.TryGetValue(toast.Tag, out var previous))
            {
                previous.Close();
            }

            var window = new Form
            {
                Text = "Notification",
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false,
                TopMost = true,
                Size = new Size(360, 110),
                BackColor = Color.White,
                Cursor = Cursors.Hand
            };
            var area = Screen.PrimaryScreen.WorkingArea;
            window.Location = new Point(area.Right - window.Width - 10, area.Bottom - window.Height - 10);
            var label = new Label { Dock = DockStyle.Fill, Padding = new Padding(10), Text = string.Join(Environment.NewLine, toast.Texts) };
            window.Controls.Add(label);

            EventHandler activate = (s, e) =>
            {
                window.Close();
                OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat(toast.Arguments));
            };
            window.Click += activate;
            label.Click += activate;

            if (toast.Tag.Length > 0)
            {
                Shown[toast.Tag] = window;
                window.FormClosed += (s, e) =>
                {
                    if (Shown.TryGetValue(toast.Tag, out var current) && current == window) Shown.Remove(toast.Tag);
                };
            }

            if (toast.ExpirationTime is DateTimeOffset expiry)
            {
                var remaining = expiry - DateTimeOffset.Now;
                if (remaining <= TimeSpan.Zero)
                {
                    return;
                }

                var timer = new Timer { Interval = (int)Math.Min(int.MaxValue, Math.Max(1, remaining.TotalMilliseconds)) };
                timer.Tick += (s, e) =>
                {
                    timer.Dispose();
                    window.Close();
                };
                timer.Start();
            }

            window.Show();
        }
    }
}
