/*
 * Delivers system alerts as a native Windows toast notification, falling back to the in-app
 * SystemAlertToastWindow card when the toast cannot be sent. A tray balloon is shown too whenever
 * a notify icon exists. Static state is shared across calls: the last alert's type and time drive
 * a 30-second repeat cooldown, and the pending action is what a balloon click runs. Clicking
 * either a toast or a balloon goes through ActivateAlert, which raises the main window and then
 * runs the alert's fix action on the UI dispatcher.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Security;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using WinMemoryCleaner;

namespace cleaner.Helpers
{
    public static class SystemToastService
    {
        private static DateTime _lastAlertTime = DateTime.MinValue;
        private static string _lastAlertType = string.Empty;
        private static Action? _pendingAction;
        private static NotifyIcon? _notifyIcon;

        /// <summary>
        /// Unsubscribing before subscribing keeps the click handler attached once even if the same
        /// icon is registered twice. Passing null clears the icon, so EnsureNotifyIcon later
        /// creates its own.
        /// </summary>
        public static void RegisterNotifyIcon(NotifyIcon? notifyIcon)
        {
            _notifyIcon = notifyIcon;
            if (_notifyIcon != null)
            {
                _notifyIcon.BalloonTipClicked -= OnBalloonTipClicked;
                _notifyIcon.BalloonTipClicked += OnBalloonTipClicked;
            }
        }

        // A balloon replaces the previous one, so its click acts on the latest alert's action.
        private static void OnBalloonTipClicked(object? sender, EventArgs e) => ActivateAlert(_pendingAction);

        /// <summary>
        /// BeginInvoke queues the work and returns at once. If there is no WPF application or
        /// dispatcher, neither the window restore nor the fix action runs. Each step has its own
        /// try, so a failure to raise the window still lets the action run.
        /// </summary>
        private static void ActivateAlert(Action? fixAction)
        {
            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
            {
                try
                {
                    var main = System.Windows.Application.Current.MainWindow;
                    if (main != null)
                    {
                        if (main.WindowState == WindowState.Minimized)
                        {
                            main.WindowState = WindowState.Normal;
                        }

                        main.Show();
                        main.Activate();
                        main.Focus();
                    }
                }
                catch { }

                try
                {
                    fixAction?.Invoke();
                }
                catch { }
            }));
        }

        /// <summary>
        /// Creates a tray icon only when none was registered. It uses the executable's associated
        /// icon, or the stock application icon as a fallback. If creation throws, the field stays
        /// null and no balloon is shown later.
        /// </summary>
        private static void EnsureNotifyIcon()
        {
            if (_notifyIcon == null)
            {
                try
                {
                    _notifyIcon = new NotifyIcon
                    {
                        // Fallback to application or stock icon with fallback chain to avoid null icon exceptions
                        Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty) ?? SystemIcons.Application,
                        Visible = true,
                        Text = "Talvorix System Booster"
                    };
                    _notifyIcon.BalloonTipClicked += OnBalloonTipClicked;
                }
                catch { }
            }
        }

        /// <summary>
        /// Only the single last alert type is remembered. For example, RAM at 0 s, then RAM at 20 s
        /// is suppressed, while RAM at 35 s is shown. Alternating RAM, CPU, RAM always passes the
        /// check.
        /// </summary>
        public static void ShowNativeAlert(string alertType, string title, string message, Action? onFixAction, bool force = false)
        {
            if (!Settings.SystemAlertToastsEnabled)
            {
                return;
            }

            // Cooldown: 30s for a repeated alert type, but bypass if forced (for testing)
            var now = DateTime.Now;
            if (!force && alertType.Equals(_lastAlertType, StringComparison.OrdinalIgnoreCase))
            {
                if ((now - _lastAlertTime).TotalSeconds < 30)
                {
                    return;
                }
            }

            // State is recorded before delivery, so even a failed delivery starts the cooldown. A
            // forced alert also overwrites it.
            _lastAlertTime = now;
            _lastAlertType = alertType;
            _pendingAction = onFixAction;

            EnsureNotifyIcon();

            bool nativeSent = false;
            // Title and message go through SecurityElement.Escape so characters such as & or <
            // cannot break LoadXml. Any failure while building or showing the toast lands in the
            // catch and takes the fallback.
            try
            {
                // Prepare native interactive Action Center toast
                string xml = $@"<toast duration=""long"">
    <visual>
        <binding template=""ToastGeneric"">
            <text>{SecurityElement.Escape(title)}</text>
            <text>{SecurityElement.Escape(message)}</text>
            <text>Click to optimize immediately.</text>
        </binding>
    </visual>
    <actions>
        <action content=""⚡ Optimize Now"" arguments=""action=fix"" activationType=""foreground""/>
    </actions>
</toast>";

                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);

                var toast = new ToastNotification(xmlDoc);
                // This handler captures this call's onFixAction, whereas a balloon click uses
                // whatever _pendingAction holds at click time.
                toast.Activated += (sender, args) =>
                {
                    // Callback when clicked on balloon body or "Optimize Now" button
                    ActivateAlert(onFixAction);
                };

                ToastNotificationManager.CreateToastNotifier("TorroTra").Show(toast);
                nativeSent = true;
            }
            catch
            {
                nativeSent = false;
            }

            // Without the native Windows toast, the in-app card carries the same alert and fix action.
            if (!nativeSent) cleaner.widget.SystemAlertToastWindow.ShowAlert(alertType, title, message, alertType, onFixAction!);

            // Both branches show the same 7-second balloon, so a balloon appears whenever an icon
            // exists, whether or not the native toast was sent.
            if (!nativeSent && _notifyIcon != null)
            {
                try
                {
                    _notifyIcon.Visible = true;
                    _notifyIcon.ShowBalloonTip(7000, title, message + " Click to optimize.", ToolTipIcon.Info);
                }
                catch { }
            }
            else if (_notifyIcon != null)
            {
                try
                {
                    _notifyIcon.Visible = true;
                    _notifyIcon.ShowBalloonTip(7000, title, message + " Click to optimize.", ToolTipIcon.Info);
                }
                catch { }
            }
        }

        /// <summary>
        /// With force true, repeated test sends skip the 30-second cooldown but still respect the
        /// enabled setting.
        /// </summary>
        public static void SendTestAlert()
        {
            ShowNativeAlert(
                "TEST",
                "⚡ Talvorix System Booster Notification",
                "System health alerts are active. You will receive native Windows notifications for high RAM or CPU load.",
                () => {
                    // The fix action resolves the main view model from the container and runs its
                    // boost-all command if both are available.
                    var mainVm = WinMemoryCleaner.DependencyInjection.Container.Resolve<WinMemoryCleaner.MainViewModel>();
                    mainVm?.BoostAllCommand?.Execute(null);
                },
                force: true
            );
        }

        /// <summary>
        /// Confirms the reclaimed memory after a HyperBoost run through the same
        /// ShowNativeAlert pipeline (native Windows toast plus tray balloon tip)
        /// as the RAM/CPU alert toasts.
        /// Respects the SystemAlertToastsEnabled setting — silent if disabled.
        /// </summary>
        public static void SendBoostCompleteAlert(string reclaimedFormatted, double durationSeconds)
        {
            // With a null fix action, a click only raises the main window. Because it is not
            // forced, a second completion alert within 30 seconds of the first is dropped.
            ShowNativeAlert(
                "HYPERBOOST_COMPLETE",
                "⚡ HyperBoost Complete",
                $"Optimization complete! {reclaimedFormatted} reclaimed in {durationSeconds:F0}s. System performance improved.",
                null,
                force: false
            );
        }
    }
}
