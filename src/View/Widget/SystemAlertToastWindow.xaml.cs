using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace cleaner.widget
{
    /// <summary>
    /// Borderless, fixed-position (no drag), always-on-top card toast raised when system CPU or RAM
    /// exceeds the user-configured threshold. Entrance/exit animations come from ToastEntranceStoryboard.
    /// </summary>
    public partial class SystemAlertToastWindow : Window
    {
        // Single-instance helper: if an alert fires while another is visible, close the older one
        // so only one toast is ever on screen at a time.
        private static SystemAlertToastWindow _currentInstance = null;

        /// <summary>
        /// Readonly but assigned after the Closed handler is attached. That is fine because the
        /// handler only runs once the window closes, after the constructor has finished.
        /// </summary>
        private readonly DispatcherTimer _dismissTimer;
        private readonly Action _onFixAction;
        private bool _isClosing = false;

        // Per-type rate limit: without this a sustained RAM/CPU spike would pop a fresh toast
        // on every evaluation.
        private static readonly Dictionary<string, DateTime> _lastAlertTimes = new(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan AlertCooldown = TimeSpan.FromMinutes(2);

        public SystemAlertToastWindow(string alertType, string title, string message, string metricText, Action onFixAction)
        {
            InitializeComponent();

            _onFixAction = onFixAction;
            ToastTitleText.Text = title;
            ToastMessageText.Text = message;
            MetricPillText.Text = metricText;

            // Per-type accent palette: violet for RAM, red for CPU, sky blue for any other
            // alertType (the all-clear boost toast).
            Color accentColor;
            if (string.Equals(alertType, "RAM", StringComparison.OrdinalIgnoreCase))
            {
                accentColor = Color.FromRgb(0xA7, 0x8B, 0xFA);
                FixButtonText.Text = "Clean RAM";
            }
            else if (string.Equals(alertType, "CPU", StringComparison.OrdinalIgnoreCase))
            {
                accentColor = Color.FromRgb(0xF8, 0x71, 0x71);
                FixButtonText.Text = "Optimize CPU";
            }
            else
            {
                accentColor = Color.FromRgb(0x38, 0xBD, 0xF8);
                FixButtonText.Text = "Boost All";
            }

            ApplyAccent(accentColor);

            // Position bottom-right just above the taskbar once layout/size is known.
            Loaded += (s, e) =>
            {
                var workArea = SystemParameters.WorkArea;
                // Both values are read in Loaded because ActualWidth and ActualHeight are known
                // only after layout. WorkArea excludes the taskbar, leaving an 8 px margin.
                Left = workArea.Right - ActualWidth - 8;
                Top = workArea.Bottom - ActualHeight - 8;

                try
                {
                    var entranceStoryboard = (Storyboard)FindResource("ToastEntranceStoryboard");
                    entranceStoryboard.Begin(this);
                }
                catch
                {
                    // Keeps the toast visible even when the entrance animation cannot run.
                    Opacity = 1;
                }
            };

            Closed += (s, e) =>
            {
                _dismissTimer.Stop();
                // Checks the reference so that an older toast closing after a newer one has taken
                // the slot does not clear the newer one.
                if (ReferenceEquals(_currentInstance, this))
                {
                    _currentInstance = null;
                }
            };

            // 10-second auto-dismiss.
            _dismissTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(10)
            };
            _dismissTimer.Tick += (s, e) => DismissToast();
            _dismissTimer.Start();
        }

        /// <summary>
        /// Tints the five accent surfaces (left strip, icon badge background/foreground, button
        /// background, and the container border) so the whole toast matches the alert type.
        /// </summary>
        private void ApplyAccent(Color accent)
        {
            var solidBrush = new SolidColorBrush(accent);
            // Frozen brushes are immutable and can be shared by several surfaces.
            solidBrush.Freeze();

            // Alpha 40 of 255 gives about a 16% tint, and the border's 90 gives about 35%.
            var tintBrush = new SolidColorBrush(Color.FromArgb(40, accent.R, accent.G, accent.B));
            tintBrush.Freeze();

            var borderBrush = new SolidColorBrush(Color.FromArgb(90, accent.R, accent.G, accent.B));
            borderBrush.Freeze();

            AccentStrip.Background = solidBrush;
            BadgeBorder.Background = tintBrush;
            BadgeGlyph.Foreground = solidBrush;
            FixNowButton.Background = solidBrush;
            ToastContainerBorder.BorderBrush = borderBrush;
        }

        /// <summary>
        /// Raises a system alert toast. Safe to call from any thread; marshalled to the UI
        /// Dispatcher. Only one toast is ever visible at a time -- a new alert closes any currently
        /// open toast before opening itself.
        /// </summary>
        public static void ShowAlert(string alertType, string title, string message, string metricText, Action onFixAction)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            // Invoke is synchronous, so the caller waits until the toast is shown. The cooldown
            // dictionary is only touched on the UI thread, so it needs no lock.
            dispatcher.Invoke(() =>
            {
                try
                {
                    // A null alertType shares one cooldown bucket with the empty string.
                    var key = alertType ?? string.Empty;
                    var now = DateTime.Now;
                    if (_lastAlertTimes.TryGetValue(key, out var prev) && now - prev < AlertCooldown)
                    {
                        return; // still cooling down from this alert type
                    }
                    // Stored before the window is built, so a failed construction still uses up
                    // the cooldown.
                    _lastAlertTimes[key] = now;

                    // The old toast is closed before the new one takes the slot, keeping at most
                    // one on screen.
                    _currentInstance?.Close();
                    _currentInstance = new SystemAlertToastWindow(alertType, title, message, metricText, onFixAction);
                    _currentInstance.Show();
                }
                catch
                {
                    // Toast must never throw into the caller.
                }
            });
        }

        /// <summary>
        /// Fades the toast out, then closes the window.
        /// </summary>
        private void DismissToast()
        {
            // Prevents the timer and the close button from both starting a fade.
            if (_isClosing)
            {
                return;
            }
            _isClosing = true;

            _dismissTimer.Stop();

            // Starts from the current opacity, so a dismiss during the entrance animation fades
            // out smoothly from where it is.
            var fadeOut = new DoubleAnimation(Opacity, 0.0, TimeSpan.FromMilliseconds(200));
            fadeOut.Completed += (s, e) => Close();
            BeginAnimation(OpacityProperty, fadeOut);
        }

        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hovering pauses the auto-dismiss.
            _dismissTimer.Stop();
        }

        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!_isClosing)
            {
                // Stop then Start restarts the full 10 s countdown instead of resuming from where
                // it paused.
                _dismissTimer.Stop();
                _dismissTimer.Start();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DismissToast();
        }

        private void FixNowButton_Click(object sender, RoutedEventArgs e)
        {
            // The fade runs asynchronously, so the callback below runs while the toast is still
            // fading.
            DismissToast();

            // Raise the main window before firing the callback so the user sees the result.
            try
            {
                var main = Application.Current?.MainWindow;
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
            catch
            {
                // Best-effort; the callback still runs below.
            }

            try
            {
                _onFixAction?.Invoke();
            }
            catch
            {
                // Never let a callback failure propagate out of the toast.
            }
        }
    }
}
