/*
 * Runs a small always-on-top widget window that samples RAM, CPU and network throughput on a
 * one-second dispatcher timer, colors the readings by threshold and raises system alert toasts
 * when load is high. The pill switches between an expanded mode with the metric panels and a
 * compact mode with only the rocket button and an expand handle. Width, outline path and grid
 * columns change together, and the mode and screen position are stored through RegistryManager. On
 * the rocket, a single press starts a cleanup once the system double-click time has passed, a
 * double press opens the dashboard, and a press that moves more than four DIPs becomes a window
 * drag. A cleanup runs several optimizer services off the UI thread while a frame loop eases the
 * ring and percentage; afterwards a notification card reports the freed memory and hides itself
 * unless a newer show or hide has bumped the version counter.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WinMemoryCleaner;
using WinMemoryCleaner.DependencyInjection;
using WinMemoryCleaner.Enums.Memory;
using WinMemoryCleaner.Enums.Memory.Optimization;
using cleaner.Helpers;

namespace cleaner.widget
{
    /// <summary>
    /// A compact always-on-top desktop widget showing live CPU, RAM and
    /// network throughput, with a one-click cleanup on the rocket button.
    /// </summary>
    public partial class FloatingWindow : Window
    {
        /// <summary>
        /// SetWindowPos flags: keep the current position and size, don't activate, and show.
        /// ForceTopmost combines all four, so only the z-order changes.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// GWL_EXSTYLE selects the extended style word for GetWindowLong/SetWindowLong, and
        /// WS_EX_TOPMOST is the only bit of it this code reads or sets.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOPMOST = 0x0008;
        /// <summary>
        /// Passed as the insert-after handle, HWND_TOPMOST (-1) places the window in the topmost
        /// band of the z-order.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>
        /// Returns the system double-click interval in milliseconds. A single rocket click waits
        /// this long, so a second click can still turn it into a double-click.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDoubleClickTime();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Reads the 32-bit extended style word so ForceTopmost can add the topmost bit without
        /// clearing the other bits.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Unknown is the starting and reset state of the per-metric level fields, so the first
        /// sample after a reset always differs and repaints the color.
        /// </summary>
        private enum Level { Unknown = -1, Low = 0, Warn = 1, Critical = 2 }
        /// <summary>
        /// Foreground colors for the Low, Warn and Critical levels; ApplyMetricColor picks among
        /// them.
        /// </summary>
        private static readonly System.Windows.Media.Color LowColor = System.Windows.Media.Color.FromRgb(0x34, 0xD3, 0x99);
        private static readonly System.Windows.Media.Color AmberColor = System.Windows.Media.Color.FromRgb(0xF5, 0x9E, 0x0B);
        private static readonly System.Windows.Media.Color RedColor = System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44);

        /// <summary>
        /// Layout widths in DIPs. DefaultExpandedWidth is used whenever the network panel is
        /// hidden; otherwise the expanded width is summed from the panel and column widths below.
        /// </summary>
        private const double DefaultExpandedWidth = 205;
        /// <summary>
        /// Equals RocketColWidth (38) plus CompactHandleWidth (28), the two columns
        /// SetCompactColumns leaves open.
        /// </summary>
        private const double CompactPillWidth = 66;
        private const double CompactHandleWidth = 28;
        private const double RocketColWidth = 38;
        private const double ActionColWidth = 28;
        private const double CpuRamPanelWidth = 52;
        private const double NetPanelWidth = 64;
        private const double DividerWidth = 13;

        /// <summary>
        /// _isCollapsed holds the requested mode. It is set before any animation starts, so
        /// completion callbacks can tell that the mode was reversed meanwhile.
        /// </summary>
        private bool _isCollapsed;
        /// <summary>
        /// Guards StartCleaningProcess against reentry from the click timer, the rocket release and
        /// the context menu.
        /// </summary>
        private bool _isCleaning;
        /// <summary>
        /// Which metric panels are shown. LoadSettings fills them from the registry and
        /// CustomizeWindowAppearance replaces them.
        /// </summary>
        private bool ramShow, cpuShow, speedShow;

        // Notification card state: the version counter lets a newer message
        // cancel a pending auto-hide instead of racing with it.
        private int _notifyVersion;

        /// <summary>
        /// Set by a double press on the rocket so the release that follows doesn't arm the
        /// single-click cleanup timer.
        /// </summary>
        private bool _suppressNextRocketUp;
        /// <summary>
        /// Window-relative point where the rocket press began. Moving more than 4 DIPs from it on
        /// either axis turns the press into a drag.
        /// </summary>
        private Point _dragStartPoint;
        private bool _isDragging = false;

        /// <summary>
        /// The monitors are owned by this window and disposed in OnClosed.
        /// </summary>
        private readonly RamMonitor ramMonitor = new RamMonitor();
        private readonly CpuMonitor cpuMonitor = new CpuMonitor();
        private readonly InternetSpeedMonitor internetMonitor = new InternetSpeedMonitor();
        /// <summary>
        /// Despite its name, ramTimer drives every sample (RAM, CPU, network), the alert check and
        /// the topmost refresh.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer ramTimer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Used as a one-shot delay between a rocket release and the cleanup. Its tick handler
        /// stops it, and a double press stops it first.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _clickTimer = new System.Windows.Threading.DispatcherTimer();

        // Every menu item uses an icon font glyph tinted with that item's own color.
        private const string IconDashboard = "\uE9D9";
        /// <summary>
        /// Glyph codes passed to CreateMenuItem and drawn with the IconFont resource.
        /// </summary>
        private const string IconClean = "\uE72C";
        private const string IconCompact = "\uE73F";
        private const string IconExpand = "\uE740";
        private const string IconBoost = "\uE945";
        private const string IconSettings = "\uE713";
        private const string IconHide = "\uED1A";
        private const string IconExit = "\uE7E8";

        public FloatingWindow()
        {
            // Settings are loaded before Loaded is hooked, so FloatingWidget_Loaded already sees
            // the stored mode and metric flags.
            InitializeComponent();
            LoadSettings();
            Loaded += FloatingWidget_Loaded;

            // The interval is set here, but the timer only starts in FloatingWidget_Loaded after
            // the first paint.
            ramTimer.Interval = TimeSpan.FromSeconds(1);
            ramTimer.Tick += RamTimer_Tick;

            // Fires once the system double-click interval has passed without a
            // second click, so a single click starts a cleanup.
            _clickTimer.Tick += async (s, e) =>
            {
                // Stopping first makes the timer behave as a one-shot; otherwise it would start
                // another cleanup every interval.
                _clickTimer.Stop();
                try
                {
                    // Rechecked because a cleanup may have started from the menu during the wait.
                    // The empty catch keeps a failing cleanup from escaping the async lambda.
                    if (!_isCleaning)
                        await StartCleaningProcess();
                }
                catch (Exception) { }
            };
        }

        /// <summary>
        /// Each flag is on only when its value's text is exactly "1", so "0", "true" or any other
        /// text reads as off. A missing key turns RAM and CPU on, but leaves network and compact
        /// mode off.
        /// </summary>
        private void LoadSettings()
        {
            var ramObj = RegistryManager.Get("widget_ram_usage");
            // Default empty registry: visible.
            ramShow = (ramObj == null || ramObj.ToString() == "1");

            var cpuObj = RegistryManager.Get("widget_cpu_usage");
            cpuShow = (cpuObj == null || cpuObj.ToString() == "1");

            var speedObj = RegistryManager.Get("widget_internet_speed");
            // Unlike RAM and CPU, the network panel stays hidden when its key is absent.
            speedShow = (speedObj != null && speedObj.ToString() == "1");

            var compactObj = RegistryManager.Get("widget_compact");
            _isCollapsed = compactObj != null && compactObj.ToString() == "1";

            // Never leave the widget with no metrics at all.
            if (!ramShow && !cpuShow && !speedShow)
            {
                // For example, with all three keys set to "0", RAM and CPU are forced on and
                // network stays off. The registry itself is not rewritten.
                ramShow = true;
                cpuShow = true;
            }
        }

        /// <summary>Applies the panel opacity slider (20%-100%) live.</summary>
        public void SetWidgetOpacity(double opacity)
        {
            // Out-of-range values are clamped, e.g. 0.05 becomes 0.20 and 1.5 becomes 1.0, so the
            // widget never fades below 20%.
            Opacity = Math.Clamp(opacity, 0.20, 1.0);
        }

        /// <summary>
        /// Re-reads the metrics settings from the registry and applies them
        /// immediately. Called when the widget is opened so a selection saved
        /// in the app is reflected the very next time the widget appears.
        /// </summary>
        public void RefreshSettings()
        {
            // LoadSettings overwrites the field, so the section's appearance is told from the value before it.
            bool speedWasShown = speedShow;
            LoadSettings();
            // The baseline is reset only when the network panel goes from hidden to shown.
            // UpdateMetricsUi doesn't call Update while the panel is hidden, so without the reset
            // the first rate would cover the whole hidden period.
            if (speedShow && !speedWasShown)
                internetMonitor.ResetBaseline();
            // Does not write the registry; it only applies the flags LoadSettings just read.
            CustomizeWindowAppearance(ramShow, cpuShow, speedShow);
            // Restarts sampling in case Pause stopped it while the widget was hidden.
            Resume();

            if (!IsVisible)
                Show();
        }

        private void FloatingWidget_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs in order: topmost, opacity, mode, layout, position, first paint, timer.
            // Positioning must follow the mode and layout because it measures the pill.
            ForceTopmost();

            // Besides each timer tick, topmost is reasserted whenever the window loses activation
            // or moves.
            Deactivated += (s, ev) => ForceTopmost();
            LocationChanged += (s, ev) => ForceTopmost();

            // Uses the same 20% floor as SetWidgetOpacity.
            Opacity = Math.Clamp(Settings.WidgetOpacity, 0.20, 1.0);

            // The immediate variants apply the stored mode without animation and without writing
            // it back to the registry.
            if (_isCollapsed)
                CollapseWidgetImmediate();
            else
                ExpandWidgetImmediate();

            // Force layout first: RestoreOrDefaultPosition clamps against the
            // pill's ActualWidth, which must reflect the current mode.
            UpdateLayout();
            RestoreOrDefaultPosition();
            // Paints once right away, so the labels are filled before the first tick a second
            // later.
            UpdateMetricsUi(SafeRam(), SafeCpu());
            ramTimer.Start();
        }

        /// <summary>
        /// Sets WS_EX_TOPMOST only when it is missing, then re-inserts the window at the top of the
        /// topmost band without moving, sizing or activating it. Before a handle exists, only the
        /// WPF Topmost property is set. Errors are ignored because this runs every second.
        /// </summary>
        public void ForceTopmost()
        {
            try
            {
                var helper = new WindowInteropHelper(this);
                if (helper.Handle != IntPtr.Zero)
                {
                    int exStyle = GetWindowLong(helper.Handle, GWL_EXSTYLE);
                    if ((exStyle & WS_EX_TOPMOST) == 0)
                        SetWindowLong(helper.Handle, GWL_EXSTYLE, exStyle | WS_EX_TOPMOST);
                    SetWindowPos(helper.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
                }
                if (!Topmost) Topmost = true;
            }
            catch { }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The timers stop before the monitors are disposed, so no later tick samples a
            // disposed monitor.
            ramTimer.Stop();
            _clickTimer.Stop();
            ramMonitor.Dispose();
            cpuMonitor.Dispose();
            internetMonitor.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Pauses metric sampling while the window is hidden so no counter
        /// queries or repaints run against a window nobody sees.
        /// </summary>
        public void Pause()
        {
            // Only sampling stops; a pending click timer or a running cleanup goes on.
            ramTimer.Stop();
        }

        public void Resume()
        {
            // The IsEnabled check makes repeated Resume calls harmless.
            if (!ramTimer.IsEnabled)
                ramTimer.Start();
        }

        private double SafeRam()
        {
            // A failing monitor reads as 0. GetLevel maps 0 to Low and no alert threshold is
            // reached, so a broken counter stays quiet.
            try { return ramMonitor.GetRamPercentage(); } catch { return 0; }
        }

        private float SafeCpu()
        {
            try { return cpuMonitor.GetCpuUsage(); } catch { return 0f; }
        }

        private void RamTimer_Tick(object sender, EventArgs e)
        {
            // Reasserted every second along with the sampling.
            ForceTopmost();

            double ram = SafeRam();
            float cpu = SafeCpu();

            // A collapsed compact pill shows no metrics, so the labels are only
            // repainted while expanded and visible. Background alerts below are
            // intentionally kept running regardless of visibility.
            if (IsVisible && !_isCollapsed)
            {
                UpdateMetricsUi(ram, cpu);
            }

            // Alerts are checked on every tick, even when the widget is hidden or collapsed; they
            // stop only when Pause stops the timer.
            CheckSystemAlertToast(ram, cpu);
        }

        /// <summary>
        /// Values are shown without decimals, e.g. 63.6 shows as "64%". Hidden panels are skipped
        /// entirely, including the network monitor's Update.
        /// </summary>
        private void UpdateMetricsUi(double ram, double cpu)
        {
            if (ramShow)
            {
                txtRam.Text = $"{ram:0}%";
                // The level comes from the unrounded value, so 59.6 shows "60%" but stays Low.
                var ramLevel = GetLevel(ram);
                // Re-write the color only in response to a real threshold crossing.
                if (ramLevel != _ramLevel)
                {
                    _ramLevel = ramLevel;
                    ApplyMetricColor(ramLevel, txtRam);
                }
            }

            if (cpuShow)
            {
                cpuUsage.Text = $"{cpu:0}%";
                var cpuLevel = GetLevel(cpu);
                if (cpuLevel != _cpuLevel)
                {
                    _cpuLevel = cpuLevel;
                    ApplyMetricColor(cpuLevel, cpuUsage);
                }
            }

            if (speedShow)
            {
                // Update is called only here, once per tick while the network panel is shown. The
                // download and upload rates are read right after it.
                internetMonitor.Update();
                txtSpeed.Text = "↓ " + InternetSpeedMonitor.FormatSpeed(internetMonitor.DownloadBytesPerSecond);
                txtUpload.Text = "↑ " + InternetSpeedMonitor.FormatSpeed(internetMonitor.UploadBytesPerSecond);
            }
        }

        // Track the last applied color level per metric so steady values reuse
        // the existing brush.
        private Level _cpuLevel = Level.Unknown;
        private Level _ramLevel = Level.Unknown;

        /// <summary>
        /// At 85 and above the level is Critical, from 60 it is Warn, and below that Low. So 85
        /// gives Critical, 84.9 gives Warn and 59.9 gives Low.
        /// </summary>
        private static Level GetLevel(double value) =>
            value >= 85 ? Level.Critical : value >= 60 ? Level.Warn : Level.Low;

        private static void ApplyMetricColor(Level level, TextBlock value)
        {
            // Guards against a named element that isn't there.
            if (value is null) return;

            // Apply the color directly as a frozen brush.
            var color = level == Level.Critical ? RedColor :
                        level == Level.Warn ? AmberColor : LowColor;
            // A frozen brush is read-only and carries no change-tracking overhead once assigned.
            var brush = new SolidColorBrush(color);
            brush.Freeze();

            value.Foreground = brush;
        }

        /// <summary>
        /// Maps a percentage to a ScaleX between 0.04 and 1.0 with a 450 ms ease-out: 50 gives 0.5,
        /// 2 is raised to 0.04, and 120 is capped at 1.0.
        /// </summary>
        private static void AnimateBar(System.Windows.Media.ScaleTransform scale, double percent)
        {
            var ease = new DoubleAnimation(Math.Max(0.04, Math.Min(1.0, percent / 100.0)), TimeSpan.FromMilliseconds(450))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            scale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, ease);
        }

        /// <summary>
        /// At most one alert per call, by priority: combined load, then RAM, then CPU. CPU alone
        /// needs 80, but the combined alert needs only 75 alongside RAM at 80. For example, RAM 82
        /// with CPU 78 is combined, and RAM 70 with CPU 78 raises nothing.
        /// </summary>
        private void CheckSystemAlertToast(double ram, float cpu)
        {
            try
            {
                // The setting is read on every call, so toggling it applies without a restart.
                if (!Settings.SystemAlertToastsEnabled) return;

                if (ram >= 80 && cpu >= 75)
                {
                    // Each callback resolves MainViewModel only when the toast is clicked, and
                    // does nothing if it or the command is null.
                    SystemToastService.ShowNativeAlert(
                        "SYSTEM",
                        $"High System Load (RAM {ram:0}%, CPU {cpu:0}%)",
                        "System resources are heavily utilized. Click to run a full system scan.",
                        () => Container.Resolve<MainViewModel>()?.BoostAllCommand?.Execute(null));
                }
                else if (ram >= 80)
                {
                    SystemToastService.ShowNativeAlert(
                        "RAM",
                        $"High RAM Utilization ({ram:0}%)",
                        "Standby cache & working sets are heavily loaded. Click to reclaim RAM.",
                        () => Container.Resolve<MainViewModel>()?.OptimizeMemoryWithModalCommand?.Execute(null));
                }
                else if (cpu >= 80)
                {
                    SystemToastService.ShowNativeAlert(
                        "CPU",
                        $"High CPU Activity ({cpu:0}%)",
                        "Processor load is elevated. Click to prioritize foreground applications.",
                        () => Container.Resolve<MainViewModel>()?.OptimizeCpuCommand?.Execute(null));
                }
            }
            catch { }
        }

        /// <summary>
        /// Pill silhouette for the given width: a circle when only the rocket
        /// column remains, otherwise the rocket circle joined to a rounded bar.
        /// </summary>
        private static Geometry BuildWidgetPathData(double width)
        {
            // Widths up to 42 get the circle. CompactPillWidth (66) is above this, so the compact
            // pill still uses the rocket-plus-bar outline, with mid at 53.
            if (width <= RocketColWidth + 4)
            {
                // Compact pill collapses to its circular silhouette.
                return Geometry.Parse("M 19,0.5 A 18.5,18.5 0 1,1 18.9,0.5 Z");
            }

            // The right end is capped by a radius-13 arc spanning y 6 to 32.
            const double endRadius = 13.0; // half of the 26-DIP action button
            // mid is the x where the right-end arc begins: width 205 gives 192. It never drops
            // below 26.
            double mid = Math.Max(26, width - endRadius);
            // Invariant culture keeps '.' as the decimal separator, since the path syntax would
            // read a ',' as a coordinate separator.
            return Geometry.Parse(string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "M 40,6 L {0:0.#},6 A 13,13 0 0,1 {0:0.#},32 L 40,32 C 36,32 34,31.8 32.8,31.7 A 18.5,18.5 0 1,1 32.8,6.3 C 34,6.2 36,6 40,6 Z",
                mid));
        }

        /// <summary>
        /// Null-guarded so width changes before the template part exists do nothing.
        /// </summary>
        private void UpdateWidgetPath(double width)
        {
            if (WidgetBackgroundPath is not null)
                WidgetBackgroundPath.Data = BuildWidgetPathData(width);
        }

        /// <summary>
        /// All three panels give 52 + 52 + 64 + 2 × 13 = 194; CPU alone gives 52 with no divider.
        /// </summary>
        private double GetMetricsWidth()
        {
            int panelCount = 0;
            double width = 0;

            if (cpuShow) { width += CpuRamPanelWidth; panelCount++; }
            if (ramShow) { width += CpuRamPanelWidth; panelCount++; }
            if (speedShow) { width += NetPanelWidth; panelCount++; }
            
            // Add space for dividers between active panels
            if (panelCount > 1)
            {
                width += (panelCount - 1) * DividerWidth;
            }

            return width;
        }

        private double GetTargetExpandedWidth()
        {
            // Without the network panel, the width is fixed at 205 however many CPU/RAM panels
            // show.
            if (!speedShow)
            {
                return DefaultExpandedWidth;
            }

            // All three panels give 38 + 194 + 28 + 10 = 270; network alone gives 38 + 64 + 28 +
            // 10 = 140.
            return RocketColWidth + GetMetricsWidth() + ActionColWidth + 10.0;
        }

        /// <summary>
        /// Clears any running opacity animation, sets the base value to the final value, then
        /// animates from→to with FillBehavior.Stop. When the animation ends, the property falls
        /// back to the already-set final value and no animation keeps holding it.
        /// </summary>
        private static void Fade(UIElement element, double from, double to, int milliseconds)
        {
            if (element is null) return;
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = to;
            var anim = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds))
            {
                FillBehavior = FillBehavior.Stop
            };
            element.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        /// <summary>
        /// Uses the same pattern for Width: the base value becomes the target at once, and a
        /// Stop-fill animation runs from the measured width. The outline path jumps to the target
        /// immediately.
        /// </summary>
        private void AnimateWidth(double target, int milliseconds, Action completed = null)
        {
            double current = WidgetPillBorder.ActualWidth;

            WidgetPillBorder.BeginAnimation(FrameworkElement.WidthProperty, null);
            WidgetPillBorder.Width = target;
            UpdateWidgetPath(target);

            // Finishes synchronously when the border hasn't been measured yet (ActualWidth 0, e.g.
            // before first layout) or the change is under half a DIP.
            if (current <= 0 || Math.Abs(current - target) < 0.5)
            {
                completed?.Invoke();
                return;
            }

            var anim = new DoubleAnimation(current, target, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };

            if (completed is not null)
                anim.Completed += (s, e) => completed?.Invoke();

            WidgetPillBorder.BeginAnimation(FrameworkElement.WidthProperty, anim);
        }

        /// <summary>
        /// Expanded layout: rocket, a star metrics column, the action button, and no handle.
        /// </summary>
        private void SetExpandedColumns()
        {
            RocketColumn.Width = new GridLength(RocketColWidth);
            MetricsColumn.Width = new GridLength(1, GridUnitType.Star);
            ActionColumn.Width = new GridLength(ActionColWidth);
            CompactColumn.Width = new GridLength(0);
        }

        /// <summary>
        /// Compact layout: only the rocket and the expand handle, 38 + 28 = 66, matching
        /// CompactPillWidth.
        /// </summary>
        private void SetCompactColumns()
        {
            RocketColumn.Width = new GridLength(RocketColWidth);
            MetricsColumn.Width = new GridLength(0);
            ActionColumn.Width = new GridLength(0);
            CompactColumn.Width = new GridLength(CompactHandleWidth);
        }

        private void AnimatePillWidth(double targetWidth, bool isExpanding)
        {
            if (WidgetPillBorder is null) return;

            if (isExpanding)
            {
                // When expanding, the columns and visibility switch first so the metrics fade in
                // while the border widens.
                SetExpandedColumns();
                compactExpandBtn.Visibility = Visibility.Collapsed;
                MetricsContainer.Visibility = Visibility.Visible;
                FloatingWindowActionBtn.Visibility = Visibility.Visible;
                Fade(MetricsContainer, 0, 1, 220);
                Fade(FloatingWindowActionBtn, 0, 1, 220);

                AnimateWidth(targetWidth, 240, () =>
                {
                    UpdateWidgetPath(targetWidth);
                    // Clamps after growing because a wider pill can reach past the right edge. It
                    // is skipped if the widget was collapsed again before the animation finished.
                    if (!_isCollapsed) ClampToScreenBounds();
                });
                return;
            }

            // Collapsing: fade the metrics out, then leave only the rocket and
            // the expand handle.
            Fade(MetricsContainer, 1, 0, 110);
            Fade(FloatingWindowActionBtn, 1, 0, 110);
            AnimateWidth(CompactPillWidth, 200, () =>
            {
                // If the widget was expanded again during the shrink, the callback does nothing,
                // leaving the newer expanded layout in place.
                if (!_isCollapsed) return;
                SetCompactColumns();
                UpdateWidgetPath(CompactPillWidth);
                MetricsContainer.Visibility = Visibility.Collapsed;
                FloatingWindowActionBtn.Visibility = Visibility.Collapsed;
                compactExpandBtn.Visibility = Visibility.Visible;
                Fade(compactExpandBtn, 0, 1, 140);
            });
        }

        private void CollapseWidgetImmediate()
        {
            // The notification card is hidden when the widget collapses.
            HideNotificationCard();
            _isCollapsed = true;
            WidgetPillBorder.BeginAnimation(FrameworkElement.WidthProperty, null);
            WidgetPillBorder.Width = CompactPillWidth;
            UpdateWidgetPath(CompactPillWidth);
            SetCompactColumns();
            MetricsContainer.Visibility = Visibility.Collapsed;
            FloatingWindowActionBtn.Visibility = Visibility.Collapsed;
            compactExpandBtn.Visibility = Visibility.Visible;
            // Opacity is set directly because no fade runs on this path.
            compactExpandBtn.Opacity = 1;
        }

        private void ExpandWidgetImmediate()
        {
            _isCollapsed = false;
            // Panel visibility is applied before the width is computed, so the layout matches the
            // flags.
            ApplyMetricVisibility();
            double targetWidth = GetTargetExpandedWidth();
            WidgetPillBorder.BeginAnimation(FrameworkElement.WidthProperty, null);
            WidgetPillBorder.Width = targetWidth;
            UpdateWidgetPath(targetWidth);
            SetExpandedColumns();
            compactExpandBtn.Visibility = Visibility.Collapsed;
            MetricsContainer.Visibility = Visibility.Visible;
            MetricsContainer.Opacity = 1;
            FloatingWindowActionBtn.Visibility = Visibility.Visible;
            FloatingWindowActionBtn.Opacity = 1;
        }

        public void ExpandToNormalMode()
        {
            _isCollapsed = false;
            // Persisting "0" makes the next load open in expanded mode; CollapseToCompactMode
            // stores "1" in the same way.
            RegistryManager.Set("widget_compact", "0");
            ApplyMetricVisibility();
            AnimatePillWidth(GetTargetExpandedWidth(), true);
        }

        public void CollapseToCompactMode()
        {
            _isCollapsed = true;
            RegistryManager.Set("widget_compact", "1");
            AnimatePillWidth(CompactPillWidth, false);
        }

        private void ApplyMetricVisibility()
        {
            // Panels follow the flags directly; the dividers between them are derived below.
            CpuPanel.Visibility = cpuShow ? Visibility.Visible : Visibility.Collapsed;
            RamPanel.Visibility = ramShow ? Visibility.Visible : Visibility.Collapsed;
            SpeedPanel.Visibility = speedShow ? Visibility.Visible : Visibility.Collapsed;

            // Inter-metric dividers: CPU|RAM|Network, shown only between
            // visible metrics so no orphan divider remains.
            Div1.Visibility = (cpuShow && (ramShow || speedShow))
                ? Visibility.Visible : Visibility.Collapsed;
            // CPU and network give Div1 only (CPU followed by network); RAM and network give Div2
            // only; CPU and RAM give Div1 only; all three give both.
            Div2.Visibility = (ramShow && speedShow)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The parameters shadow the fields, so the "this." qualifiers mark the fields. Nothing is
        /// written to the registry. While collapsed the width is left alone, since
        /// ExpandToNormalMode recomputes it later.
        /// </summary>
        public void CustomizeWindowAppearance(bool ramShow, bool cpuShow, bool speedShow)
        {
            // Seed the byte baseline the moment the section appears: otherwise
            // the first sample after enabling it would show a spike against a
            // baseline that has never existed.
            if (speedShow && !this.speedShow)
                internetMonitor.ResetBaseline();

            this.ramShow = ramShow;
            this.cpuShow = cpuShow;
            this.speedShow = speedShow;

            // Force the color level to re-evaluate on the next sample.
            _ramLevel = Level.Unknown;
            _cpuLevel = Level.Unknown;

            ApplyMetricVisibility();

            if (!_isCollapsed)
            {
                AnimatePillWidth(GetTargetExpandedWidth(), true);
                // Repaints at once instead of waiting for the next tick.
                UpdateMetricsUi(SafeRam(), SafeCpu());
            }
        }

        private void FloatingWindowActionBtn_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click doesn't route further up the element tree.
            e.Handled = true;
            CollapseToCompactMode();
        }

        private void compactExpandBtn_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            ExpandToNormalMode();
        }

        /// <summary>
        /// Defaults to 36 DIPs in from the top-right of the primary work area. A stored position is
        /// used only if it lies inside the virtual screen, allowing 10 DIPs beyond the top/left
        /// edge and at least 60 DIPs before the right/bottom edge. On a 0–1920 virtual screen, a
        /// stored left of 1870 is rejected because it exceeds 1860.
        /// </summary>
        private void RestoreOrDefaultPosition()
        {
            var area = SystemParameters.WorkArea;
            double width = _isCollapsed ? CompactPillWidth : GetTargetExpandedWidth();
            double targetLeft = area.Right - width - 36;
            double targetTop = area.Top + 36;

            try
            {
                var leftObj = RegistryManager.Get("widget_left");
                var topObj = RegistryManager.Get("widget_top");
                // Parsed with invariant culture, matching the whole-number invariant text that
                // SavePosition writes.
                if (leftObj is not null && topObj is not null &&
                    double.TryParse(leftObj.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var l) &&
                    double.TryParse(topObj.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var t))
                {
                    double screenL = SystemParameters.VirtualScreenLeft;
                    double screenT = SystemParameters.VirtualScreenTop;
                    double screenR = screenL + SystemParameters.VirtualScreenWidth;
                    double screenB = screenT + SystemParameters.VirtualScreenHeight;

                    if (l >= screenL - 10 && l <= screenR - 60 && t >= screenT - 10 && t <= screenB - 60)
                    {
                        targetLeft = l;
                        targetTop = t;
                    }
                }
            }
            catch { }

            Left = targetLeft;
            Top = targetTop;
            // Clamped even when a stored position is accepted, since it is checked against the
            // virtual screen but clamped to the work area.
            ClampToScreenBounds();
        }

        private void SavePosition()
        {
            try
            {
                // Rounds to whole DIPs, e.g. a Left of 1523.6 is stored as "1524".
                RegistryManager.Set("widget_left", Left.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
                RegistryManager.Set("widget_top", Top.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { }
        }

        private void WidgetPillBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double press on the pill opens the dashboard; any other press starts a drag.
            if (e.ClickCount >= 2)
            {
                e.Handled = true;
                OpenAppTab("Dashboard");
                return;
            }

            PerformSafeDrag();
        }

        private void PerformSafeDrag()
        {
            // DragMove returns once the button is released. If it throws, e.g. because the left
            // button is no longer down, nothing is clamped or saved.
            try { DragMove(); }
            catch { return; }

            // Clamping before saving makes the stored position the corrected one.
            ClampToScreenBounds();
            SavePosition();
        }

        /// <summary>
        /// WorkArea is the primary monitor's work area, so the pill is kept within it: 16 DIPs from
        /// the left and right edges, and an assumed 46-DIP height at the bottom. With a right edge
        /// of 1920, a width of 205 and a Left of 1800, 1800 + 205 + 16 &gt; 1920, so Left becomes
        /// 1699.
        /// </summary>
        private void ClampToScreenBounds()
        {
            try
            {
                System.Windows.Rect area = SystemParameters.WorkArea;

                // Before the pill is measured, the width expected for the current mode is used.
                double width = (WidgetPillBorder != null && WidgetPillBorder.ActualWidth > 0)
                    ? WidgetPillBorder.ActualWidth
                    : (_isCollapsed ? CompactPillWidth : GetTargetExpandedWidth());

                // Takes the larger of the window and pill widths, so neither reaches past the
                // edge.
                double currentWidth = Math.Max(ActualWidth, width);

                if (Left + currentWidth + 16 > area.Right)
                    Left = area.Right - currentWidth - 16;

                if (Left < area.Left + 16)
                    Left = area.Left + 16;

                if (Top + 46 > area.Bottom)
                    Top = area.Bottom - 46;

                if (Top < area.Top)
                    Top = area.Top;
            }
            catch { }
        }

        private void WidgetPillBorder_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ShowWidgetContextMenu();
        }

        private void ShowWidgetContextMenu()
        {
            // The menu is rebuilt on every right-click, so the expand/compact item always matches
            // the current mode.
            var menu = new ContextMenu { Style = (Style)FindResource("ModernContextMenuStyle"), HasDropShadow = true, PlacementTarget = WidgetPillBorder, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

            menu.Items.Add(CreateMenuItem("System Dashboard", "Real-time telemetry & diagnostics", IconDashboard, "#34D399",
                () => OpenAppTab("Dashboard")));

            menu.Items.Add(CreateMenuItem("Clean RAM Now", "Flush standby caches & trim working sets", IconClean, "#38BDF8",
                async () => { if (!_isCleaning) await StartCleaningProcess(); }, "Quick"));

            // Only one of the two mode items appears, chosen by the current mode.
            if (_isCollapsed)
                menu.Items.Add(CreateMenuItem("Expand Widget", "Show full CPU, RAM & network telemetry", IconExpand, "#38BDF8",
                    () => ExpandToNormalMode()));
            else
                menu.Items.Add(CreateMenuItem("Compact Mode", "Collapse the widget to a floating rocket", IconCompact, "#94A3B8",
                    () => CollapseToCompactMode()));

            menu.Items.Add(CreateSeparator());

            menu.Items.Add(CreateMenuItem("HyperBoost", "Deep system optimization", IconBoost, "#4DA6FF",
                () => OpenAppTab("HyperBoost")));

            menu.Items.Add(CreateMenuItem("Settings", "Configure widget & system preferences", IconSettings, "#94A3B8",
                () => OpenAppTab("Settings")));

            menu.Items.Add(CreateSeparator());

            // Through the view model, so the choice is kept and the Settings box follows it.
            menu.Items.Add(CreateMenuItem("Hide Widget", "Hide until shown again from the app", IconHide, "#64748B",
                () => { if (Container.Resolve<MainViewModel>() is { } vm) vm.IsWidgetVisible = false; else Hide(); }));

            menu.Items.Add(CreateMenuItem("Exit Application", "Quit Talvorix System Booster completely", IconExit, "#F87171",
                () => App.Shutdown(true), danger: true));

            // Opening with PlacementTarget and Bottom placement shows the menu below the pill.
            menu.IsOpen = true;
        }

        /// <summary>
        /// Builds a three-column header: a 34-DIP icon column, a star text column and an auto-width
        /// badge column. The accent tints backgrounds at alpha 0x26 and colors the glyph and badge.
        /// A danger item also paints its title in the accent. ColorConverter throws on a string it
        /// can't parse.
        /// </summary>
        private MenuItem CreateMenuItem(string title, string subtitle, string glyph, string colorHex, Action onClick, string badge = null, bool danger = false)
        {
            var accent = (System.Windows.Media.Color)ColorConverter.ConvertFromString(colorHex);

            var item = new MenuItem { Style = (Style)FindResource("ModernMenuItemStyle") };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconBox = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x26, accent.R, accent.G, accent.B)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = glyph,
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"),
                    FontSize = 13,
                    Foreground = new SolidColorBrush(accent),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            Grid.SetColumn(iconBox, 0);

            var textPanel = new StackPanel
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            textPanel.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = danger
                    ? new SolidColorBrush(accent)
                    : new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#E5EDF9"))
            });
            textPanel.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 10.5,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#7C8BA3")),
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(textPanel, 1);

            grid.Children.Add(iconBox);
            grid.Children.Add(textPanel);

            // The badge column stays empty when no badge text is given.
            if (!string.IsNullOrEmpty(badge))
            {
                var badgeBox = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(6, 1, 6, 2),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x26, accent.R, accent.G, accent.B)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = badge,
                        FontSize = 9.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(accent)
                    }
                };
                Grid.SetColumn(badgeBox, 2);
                grid.Children.Add(badgeBox);
            }

            item.Header = grid;
            item.Click += (s, e) =>
            {
                // Exceptions thrown synchronously by onClick are swallowed.
                try { onClick(); } catch (Exception) { }
            };

            return item;
        }

        private Separator CreateSeparator()
        {
            return new Separator { Style = (Style)FindResource("ModernMenuSeparatorStyle") };
        }

        private void OpenAppTab(string tab)
        {
            try
            {
                // Falls back to scanning the open windows for a MainWindow instance when
                // Application.MainWindow isn't set.
                var mainWin = Application.Current.MainWindow;
                if (mainWin is null)
                {
                    foreach (Window w in Application.Current.Windows)
                    {
                        if (w is MainWindow) { mainWin = w; break; }
                    }
                }
                if (mainWin is not null)
                {
                    mainWin.Show();
                    mainWin.WindowState = WindowState.Normal;
                    mainWin.ShowInTaskbar = true;
                    mainWin.Activate();
                    mainWin.Focus();

                    // Turning Topmost on and then back to the user's setting brings the window to
                    // the front, but leaves it pinned only when AlwaysOnTop is enabled.
                    mainWin.Topmost = true;
                    mainWin.Topmost = Settings.AlwaysOnTop;
                }
                // The tab is selected even when no main window was found.
                var vm = Container.Resolve<MainViewModel>();
                vm?.SelectTabCommand?.Execute(tab);
            }
            catch (Exception)
            {
            }
        }

        private void cleanRamBtn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            // On a double press, the first release has already armed _clickTimer. Stopping it here
            // and suppressing the second release leaves only the dashboard opening.
            if (e.ClickCount >= 2)
            {
                _clickTimer.Stop();
                _suppressNextRocketUp = true;
                OpenAppTab("Dashboard");
                return;
            }

            _dragStartPoint = e.GetPosition(this);
            _isDragging = false;
            // Capturing the mouse keeps move and release events coming to the rocket even when the
            // pointer leaves it.
            cleanRamBtn.CaptureMouse();
        }

        private void cleanRamBtn_MouseMove(object sender, MouseEventArgs e)
        {
            // Once the pointer has moved past a small threshold, release the
            // capture and hand the press over to a window drag.
            if (cleanRamBtn.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPosition = e.GetPosition(this);
                // The threshold is more than 4 DIPs on either axis: from (10,10), a move to
                // (13,15) drags because Y moved 5.
                if (!_isDragging &&
                    (Math.Abs(currentPosition.X - _dragStartPoint.X) > 4 ||
                     Math.Abs(currentPosition.Y - _dragStartPoint.Y) > 4))
                {
                    _isDragging = true;
                    // Capture is released before DragMove, which then handles the pointer until
                    // the button goes up.
                    cleanRamBtn.ReleaseMouseCapture();
                    PerformSafeDrag();
                }
            }
        }

        private void cleanRamBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            // Releases the capture taken in the press handler.
            if (cleanRamBtn.IsMouseCaptured)
                cleanRamBtn.ReleaseMouseCapture();

            // A double-click that opened the dashboard must not also start a
            // cleanup from the matching release.
            if (_suppressNextRocketUp)
            {
                _suppressNextRocketUp = false;
                _isDragging = false;
                return;
            }

            // Drags and presses during a cleanup never arm the timer.
            if (!_isDragging && !_isCleaning)
            {
                // Wait for the system double-click time (at least 200 ms).
                _clickTimer.Stop();
                // For example, a 500 ms system setting waits 500 ms, while 150 ms is raised to
                // 200.
                _clickTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(200, GetDoubleClickTime()));
                _clickTimer.Start();
            }
            // Reset for the next press, whether or not this release armed the timer.
            _isDragging = false;
        }

        // ------- Cleaning process: spinning ring + percentage + completion -------

        private void SetCleaningVisual(bool on)
        {
            // Swaps the rocket image for the spinning ring, its track and the percentage text.
            cleaningTrack.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            cleaningRing.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            cleanProgressText.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            cleanRamImg.Visibility = on ? Visibility.Collapsed : Visibility.Visible;

            if (on)
            {
                // Dash configuration: 38% of the circumference visible
                double circ = Math.PI * (cleaningRing.Width - cleaningRing.StrokeThickness) / cleaningRing.StrokeThickness;
                double dash = circ * 0.38;
                cleaningRing.StrokeDashArray = new System.Windows.Media.DoubleCollection { dash, circ };
                // Resets the target to 0. The frame loop then sets it to 10 and redraws the arc
                // from progress, so the 38% dash shows only until the first frame.
                UpdateCleaningProgress(0);
                StartCyberCleaningAnimation();
            }
            else
            {
                StopCyberCleaningAnimation();
            }
        }

        /// <summary>
        /// The storyboard is built once and reused. The progress fields are shared between the
        /// Progress&lt;int&gt; callback and the frame loop; both run on the UI thread, because
        /// Progress captures the context it was created on.
        /// </summary>
        private Storyboard _cleaningSpinStoryboard;
        private double _displayedProgress = 0.0;
        private double _targetProgress = 0.0;
        private bool _isProgressAnimating = false;

        private void StartCyberCleaningAnimation()
        {
            try
            {
                // Continuous rotation (0.85 seconds per revolution)
                var rotation = ringRotate;
                if (rotation is null) return;

                // Built lazily on the first start.
                if (_cleaningSpinStoryboard is null)
                {
                    var spin = new DoubleAnimation
                    {
                        From = 0,
                        To = 360,
                        Duration = new Duration(TimeSpan.FromSeconds(0.85)),
                        RepeatBehavior = RepeatBehavior.Forever
                    };

                    Storyboard.SetTarget(spin, rotation);
                    Storyboard.SetTargetProperty(spin, new System.Windows.PropertyPath(System.Windows.Media.RotateTransform.AngleProperty));

                    _cleaningSpinStoryboard = new Storyboard();
                    _cleaningSpinStoryboard.Children.Add(spin);
                }

                _cleaningSpinStoryboard.Begin();
            }
            catch { }
        }

        private void StopCyberCleaningAnimation()
        {
            try
            {
                // After the storyboard stops, the angle's base value is set to -90.
                _cleaningSpinStoryboard?.Stop();
                if (ringRotate is not null)
                    ringRotate.Angle = -90;
            }
            catch { }
        }

        private void UpdateCleaningProgress(int percent)
        {
            // Only the target changes, clamped to 0–100 (e.g. 120 becomes 100); the frame loop
            // moves the displayed value toward it.
            _targetProgress = Math.Max(0, Math.Min(100, percent));
        }

        private void UpdateCleaningRingArc(double percent)
        {
            if (cleaningRing is null) return;
            // Visible dash arc grows with progress
            double circ = Math.PI * (cleaningRing.Width - cleaningRing.StrokeThickness) / cleaningRing.StrokeThickness;
            // The arc never shows less than 5%, so 0 still draws a sliver. A gap of circ + 2 is
            // longer than the circumference, so no second dash wraps into view.
            double dash = Math.Max(0.5, circ * (Math.Max(5, percent) / 100.0));
            cleaningRing.StrokeDashArray = new System.Windows.Media.DoubleCollection { dash, circ + 2 };
        }

        /// <summary>
        /// Every 25 ms the loop closes 15% of the gap to the target, moving at least 0.5. Once
        /// caught up, it creeps 0.35 per frame until 95. From 0 toward 10, the first steps give
        /// 1.5, then about 2.8. The text is capped at 99 until the loop ends.
        /// </summary>
        private async Task RunSmoothProgressAnimation(CancellationToken cancellationToken)
        {
            _displayedProgress = 0;
            // A starting target of 10 makes the ring move before the first real report.
            _targetProgress = 10;
            _isProgressAnimating = true;

            while (!cancellationToken.IsCancellationRequested && _isProgressAnimating)
            {
                // Rapid initial response, then smooth easing towards target
                if (_displayedProgress < _targetProgress)
                {
                    _displayedProgress += Math.Max(0.5, (_targetProgress - _displayedProgress) * 0.15);
                }
                else if (_displayedProgress < 95)
                {
                    _displayedProgress += 0.35; // Slow progression while waiting for real tasks
                }

                int displayVal = (int)Math.Round(_displayedProgress);
                cleanProgressText.Text = $"{Math.Min(99, displayVal)}%";
                UpdateCleaningRingArc(_displayedProgress);

                // A 25 ms delay gives about 40 frames per second.
                await Task.Delay(25); // About 40 frames per second
            }

            // Instantly snap to 100%
            cleanProgressText.Text = "100%";
            UpdateCleaningRingArc(100);
        }

        private async Task StartCleaningProcess()
        {
            // Returns at once if a cleanup is already running; otherwise it claims the flag before
            // any await.
            if (_isCleaning) return;
            _isCleaning = true;
            HideNotificationCard();
            SetCleaningVisual(true);

            using var cts = new CancellationTokenSource();
            var progressAnimTask = RunSmoothProgressAnimation(cts.Token);

            double releasedMB = 0;
            try
            {
                var sw = Stopwatch.StartNew();
                var progress = new Progress<int>(UpdateCleaningProgress);
                releasedMB = await CleanRamAsync(progress);

                // A cleanup that finishes in 700 ms is held another 1300 ms, so the animation
                // always runs at least 2 s.
                if (sw.ElapsedMilliseconds < 2000)
                    await Task.Delay(2000 - (int)sw.ElapsedMilliseconds);
            }
            catch (Exception) { }
            finally
            {
                // Both the flag and the token stop the loop, which exits at its next check after
                // the current 25 ms delay.
                _isProgressAnimating = false;
                cts.Cancel();

                // Awaiting the loop means "100%" is drawn before the 250 ms hold and the visual
                // switch-off.
                try { await progressAnimTask; } catch { }

                await Task.Delay(250);
                SetCleaningVisual(false);
                // Cleared before the card appears, so another cleanup can start while it shows;
                // that run hides the card and bumps the version.
                _isCleaning = false;
            }

            // If cleaning threw, releasedMB is still 0 and the card reads "Memory is healthy".
            ShowNotificationCard(releasedMB);
            // Snapshot taken after ShowNotificationCard's increment. Any later show or hide
            // changes the version, so this delayed hide is skipped. For example, closing the card
            // after one second prevents a second hide at 3.5 s.
            int version = _notifyVersion;
            await Task.Delay(3500);
            if (version == _notifyVersion)
                HideNotificationCard();
        }

        /// <summary>
        /// The freed amount is the rise in available memory, floored at 0: 3000 MB before and 3450
        /// MB after gives 450. Each optimizer runs on the thread pool, and the CPU, network and GPU
        /// steps fail independently. A failure resolving IComputerService or in Optimize skips all
        /// later steps. Progress reports 15, 30, 60, 75, 85, 95 and 100; without the service it
        /// jumps from 15 to 100.
        /// </summary>
        private async Task<double> CleanRamAsync(IProgress<int> progress)
        {
            double before = 0;
            try { before = ramMonitor.GetAvailableMemoryMB(); } catch { }

            progress?.Report(15);

            try
            {
                var compService = Container.Resolve<IComputerService>();
                if (compService is not null)
                {
                    progress?.Report(30);

                    await Task.Run(() =>
                    {
                        // Flags combined with | so one Optimize call covers every listed memory
                        // area.
                        compService.Optimize(Reason.Manual,
                            Areas.CombinedPageList | Areas.ModifiedPageList |
                            Areas.StandbyList | Areas.StandbyListLowPriority |
                            Areas.SystemFileCache | Areas.WorkingSet);

                        App.ReleaseMemory();
                    });

                    progress?.Report(60);

                    try
                    {
                        var cpuService = Container.Resolve<CpuOptimizerService>();
                        // The discard lambda drops the service's per-step messages.
                        await Task.Run(() => cpuService?.OptimizeCpu(_ => { }));
                    }
                    catch { }

                    progress?.Report(75);

                    try
                    {
                        var netService = Container.Resolve<NetworkOptimizerService>();
                        await Task.Run(() => netService?.CleanNetworkCache(_ => { }));
                    }
                    catch { }

                    progress?.Report(85);

                    try
                    {
                        var gpuService = Container.Resolve<GpuOptimizerService>();
                        await Task.Run(() => gpuService?.CleanGpuShaderCaches(_ => { }));
                    }
                    catch { }

                    progress?.Report(95);
                }
            }
            catch { }

            // A short pause comes before the final report and the second memory reading.
            await Task.Delay(200);
            progress?.Report(100);

            double after = 0;
            try { after = ramMonitor.GetAvailableMemoryMB(); } catch { }
            return Math.Max(0, after - before);
        }

        /// <summary>
        /// 1536 gives "1.5 GB freed", 450.4 gives "450 MB freed", and 0.4 gives "Memory is
        /// healthy". The interpolation uses the current culture's decimal separator.
        /// </summary>
        private static string FormatReleased(double megabytes)
        {
            if (megabytes >= 1024) return $"{megabytes / 1024:0.0} GB freed";
            if (megabytes >= 1) return $"{megabytes:0} MB freed";
            return "Memory is healthy";
        }

        // ------- Notification card shown once cleaning finishes -------

        private void ShowNotificationCard(double releasedMB)
        {
            // Bumping the version cancels any pending auto-hide or fade completion from an earlier
            // run.
            _notifyVersion++;
            notificationValue.Text = FormatReleased(releasedMB);
            notificationCard.Visibility = Visibility.Visible;
            Fade(notificationCard, 0, 1, 220);

            // Slides the card down 8 DIPs into place over 240 ms while it fades in.
            var slide = new DoubleAnimation(-8, 0, TimeSpan.FromMilliseconds(240))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            notificationTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
        }

        private void HideNotificationCard()
        {
            // Bumps the version even when the card is already hidden, so a pending auto-hide or
            // fade completion still sees a change.
            _notifyVersion++;
            if (notificationCard is null || notificationCard.Visibility != Visibility.Visible) return;

            int version = _notifyVersion;
            notificationCard.BeginAnimation(UIElement.OpacityProperty, null);
            // With a base opacity of 0 and a Stop-fill fade, the card stays at 0 once the fade
            // ends. A show during the 160 ms changes the version, so the card is not collapsed,
            // and that show's own Fade restores opacity 1.
            notificationCard.Opacity = 0;

            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(160))
            {
                FillBehavior = FillBehavior.Stop
            };

            fade.Completed += (s, e) =>
            {
                if (version == _notifyVersion)
                    notificationCard.Visibility = Visibility.Collapsed;
            };

            notificationCard.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        private void closeNotificationBtn_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click doesn't route past the close button.
            e.Handled = true;
            HideNotificationCard();
        }
    }
}
