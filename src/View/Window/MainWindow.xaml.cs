using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WinMemoryCleaner.View.Dialog;
using WinMemoryCleaner.UltimateAdmin;

namespace WinMemoryCleaner;

/// <summary>
/// Interaction logic for MainWindow.xaml.
/// </summary>
public partial class MainWindow : BaseView
{
    private readonly MainViewModel _viewModel;
    private readonly IAuthService? _authService;

    /// <summary>
    /// WndProc hook constants and P/Invoke for taskbar-aware maximize
    /// </summary>
    private const int WmGetMinMaxInfoMessage = 0x0024;

    /// <summary>
    /// WndProc hook constants for single instance activation messages
    /// </summary>
    private const string WindowsMessageShowApp = "WM_SHOW_TALVORIX_SYSTEM_BOOSTER";
    private uint _wmShowApp;

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/>.
    /// </summary>
    public MainWindow() : base(null, false)
    {
        // Guard against creating the window while the application is shutting down or the dispatcher
        // is already shut down (prevents TaskCanceledException in WPF Freezable.OnFreezablePropertyChanged).
        if (Application.Current != null && Application.Current.Dispatcher != null && Application.Current.Dispatcher.HasShutdownStarted)
        {
            // Returning here leaves _viewModel and _authService null and attaches no handlers.
            return;
        }

        // Initialize the XAML
        InitializeComponent();
        
        _authService = DependencyInjection.Container.Resolve<IAuthService>();
        if (_authService != null)
        {
            // The auth event may fire off the UI thread. Invoke marshals the header update and
            // blocks the raiser until it finishes.
            _authService.AuthStateChanged += (isAuth) => Dispatcher.Invoke(() =>
            {
                UpdateHeaderAuthState();
            });
        }
        
        // Sync owned windows' visibility with this window
        IsVisibleChanged += OnWindowVisibleChanged;

        // The check below is still needed because DataContext may not be a MainViewModel.
        _viewModel = (DataContext as MainViewModel)!;
        if (_viewModel != null)
        {
            _viewModel.OnLanguageChangeCompleted += Refresh;
            _viewModel.OnOptimizeCommandCompleted += OnOptimizeCommandCompleted;
            _viewModel.CleaningLogItems.CollectionChanged += (s, e) =>
            {
                // Background priority lets the new log entry lay out before scrolling, so the view
                // reaches the true end.
                Dispatcher.BeginInvoke(new Action(() => CleaningLogsScrollViewer?.ScrollToEnd()), DispatcherPriority.Background);
            };
        }

        // Update Header Auth state when window is loaded
        Loaded += (s, e) =>
        {
            // Template parts are found only after the template is applied, so the header is
            // refreshed again on load.
            UpdateHeaderAuthState();
        };
    }

    public bool? ShowModalWithBlur(Window dialog)
    {
        try
        {
            // Setting the owner keeps the dialog modal to, and in front of, this window.
            dialog.Owner = this;
            if (MainRootGrid != null)
            {
                MainRootGrid.Effect = new BlurEffect { Radius = 18, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Performance };
            }
            if (ModalBackdropOverlay != null)
            {
                ModalBackdropOverlay.Visibility = Visibility.Visible;
            }
            return dialog.ShowDialog();
        }
        finally
        {
            // Runs even if ShowDialog throws, so the blur and backdrop never stay on.
            if (MainRootGrid != null)
            {
                MainRootGrid.Effect = null;
            }
            if (ModalBackdropOverlay != null)
            {
                ModalBackdropOverlay.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void OnHeaderLoginClick(object sender, RoutedEventArgs e)
    {
        if (_authService == null) return;

        if (_authService.IsAuthenticated)
        {
            // Fills in the profile data before the popup opens, so it shows the current user.
            UpdateDropdownProfileData();
            if (PopupProfileDropdown != null)
            {
                PopupProfileDropdown.IsOpen = !PopupProfileDropdown.IsOpen;
            }
        }
        else
        {
            // Close dropdown if open
            if (PopupProfileDropdown != null) PopupProfileDropdown.IsOpen = false;

            // Open Login Dialog
            var dialog = new LoginDialog(_authService);
            ShowModalWithBlur(dialog);
            // Refreshes the header whatever the dialog result was.
            UpdateHeaderAuthState();
        }
    }

    private void UpdateDropdownProfileData()
    {
        if (_authService?.IsAuthenticated == true && _authService.CurrentUser != null)
        {
            var user = _authService.CurrentUser;

            if (TxtDropdownUserName != null) TxtDropdownUserName.Text = user.Name ?? "User";
            if (TxtDropdownDetailName != null) TxtDropdownDetailName.Text = user.Name ?? "-";
            if (TxtDropdownDetailEmail != null) TxtDropdownDetailEmail.Text = user.Email ?? "-";
            if (TxtDropdownDetailPhone != null) TxtDropdownDetailPhone.Text = !string.IsNullOrEmpty(user.Phone) ? user.Phone : "Not specified";
            if (TxtDropdownDetailCountry != null) TxtDropdownDetailCountry.Text = "India";

            if (ImgDropdownAvatar != null && !string.IsNullOrEmpty(user.Avatar))
            {
                try
                {
                    // An invalid or unreachable avatar URI is ignored, and the previous image
                    // stays.
                    ImgDropdownAvatar.Source = new BitmapImage(new Uri(user.Avatar));
                }
                catch { }
            }
        }
    }

    private void BtnPopupLogout_Click(object sender, RoutedEventArgs e)
    {
        if (PopupProfileDropdown != null)
        {
            PopupProfileDropdown.IsOpen = false;
        }
        _authService?.Logout();
        UpdateHeaderAuthState();
    }

    private void UpdateHeaderAuthState()
    {
        if (BtnHeaderLogin == null) return;

        var txtUser = BtnHeaderLogin.Template?.FindName("TxtHeaderUser", BtnHeaderLogin) as TextBlock;
        var iconUser = BtnHeaderLogin.Template?.FindName("IconUser", BtnHeaderLogin) as System.Windows.Shapes.Path;

        if (_authService?.IsAuthenticated == true)
        {
            var name = _authService.CurrentUser?.Name ?? "Account";
            if (txtUser != null)
            {
                // Shows only the first word of the name, e.g. "A B" shows "A".
                txtUser.Text = name.Split(' ')[0];
            }
            if (iconUser != null)
            {
                iconUser.Fill = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            }
            BtnHeaderLogin.ToolTip = "Signed in as " + _authService.CurrentUser?.Email;
        }
        else
        {
            if (txtUser != null)
            {
                txtUser.Text = "Login";
            }
            if (iconUser != null)
            {
                iconUser.Fill = (System.Windows.Media.Brush)FindResource("HeaderButtonIconBrush");
            }
            BtnHeaderLogin.ToolTip = "Sign In with Google";
        }
    }

    #region Private members

    /// <summary>
    /// Hide the window when user clicks the "close" button, otherwise it will remain in taskbar icons
    /// and user will need to wait until the thumbnail preview of this window will be updated
    /// </summary>
    private void CloseToTheNotificationArea()
    {
        if (Visibility == Visibility.Visible)
        {
            Hide();
            // Removing the taskbar entry avoids a stale entry and thumbnail while the window is
            // hidden.
            ShowInTaskbar = false;
        }
    }

    /// <summary>
    /// Handle click on close button
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
    private void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        CloseToTheNotificationArea();
    }

    /// <summary>
    /// Raises the closing event
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);

        // Cancel the close command
        if (e is not null)
        {
            // Every close request is cancelled, so Close() only hides the window to the
            // notification area.
            e.Cancel = true;
        }
        CloseToTheNotificationArea();
    }

    /// <summary>
    /// Handle click on "Minimize" button.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
    private void OnMinimizeButtonClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Handle click on "Maximize(Restore)" button.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
    private void OnMaximizeButtonClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// Opens the company's website.
    /// </summary>
    private void OnCompanyWebsiteClick(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://www.company.example") { UseShellExecute = true });
        }
        catch
        {
            try
            {
                // Falls back to the repository page if the first link cannot be opened.
                Process.Start(new ProcessStartInfo(Constants.App.Repository.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch { }
        }
    }

    /// <summary>
    /// Handle click on "ToggleTheme" button.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
    private void OnToggleThemeClick(object sender, RoutedEventArgs e)
    {
        // Change a Theme
        if (DataContext is MainViewModel mainViewModel)
        {
            mainViewModel.SelectedTheme = mainViewModel.IsLightTheme ? Enums.Theme.Dark : Enums.Theme.Light;
        }
    }

    /// <summary>
    /// Drags the borderless window if there's left-click on a background canvas
    /// </summary>
    private void OnWindowMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed && e.ChangedButton == System.Windows.Input.MouseButton.Left)
        {
            try
            {
                // DragMove throws if the left button is no longer pressed. That case is ignored.
                DragMove();
            }
            catch { }
        }
    }

    private void OnOptimizeCommandCompleted()
    {
        if (_viewModel != null)
        {
            _viewModel.IsBusy = false;
        }
    }

    private void OnTerminalLogsScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Scrolls only when the content grew, so other scroll changes do not move the view.
        if (e.ExtentHeightChange > 0)
        {
            (sender as ScrollViewer)?.ScrollToEnd();
        }
    }

    /// <summary>
    /// Shows or hides the owned non-dialog windows together with this window.
    /// </summary>
    private void OnWindowVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Sync the visibility of owned windows that are not dialogs with MainWindow
        foreach (var window in this.OwnedWindows.Cast<BaseView>().Where(window => window != null && !window.IsDialog))
        {
            // Windows that are not loaded yet are left alone.
            if (window.IsLoaded)
                window.Visibility = IsVisible ? Visibility.Visible : Visibility.Hidden;
        }
    }

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);

    private struct POINT { public int x; public int y; }
    private struct RECT { public int left, top, right, bottom; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private class MONITORINFO { public int cbSize = Marshal.SizeOf(typeof(MONITORINFO)); public RECT rcMonitor; public RECT rcWork; public int dwFlags; }
    /// <summary>
    /// The field order must match the native MINMAXINFO layout. Reordering the fields would read
    /// the wrong values.
    /// </summary>
    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    /// <summary>
    /// Registers the WndProc hook after the window handle has been created,
    /// enabling taskbar-aware maximize sizing.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // Register the registered custom window message for programmatic activation
        _wmShowApp = NativeMethods.RegisterWindowMessage(WindowsMessageShowApp);
        // The handle exists only once the source is initialized, which is why this setup runs here
        // and not in the constructor.
        var handle = new WindowInteropHelper(this).Handle;

        // Allow the registered message across process boundaries (UIPI bypass for non-elevated launches)
        if (_wmShowApp != 0)
        {
            try
            {
                NativeMethods.ChangeWindowMessageFilter(_wmShowApp, 1); // MSGFLT_ADD
                // The per-window filter lets the message through even when the sender runs at a
                // different integrity level.
                NativeMethods.ChangeWindowMessageFilterEx(handle, _wmShowApp, 1, IntPtr.Zero); // MSGFLT_ALLOW
            }
            catch { }
        }

        var source = HwndSource.FromHwnd(handle);
        source?.AddHook(WindowProc);
    }

    /// <summary>
    /// Handles WM_GETMINMAXINFO to constrain the maximized window size
    /// to the monitor's work area (excluding the taskbar).
    /// </summary>
    private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmGetMinMaxInfoMessage)
        {
            WmGetMinMaxInfo(hwnd, lParam);
            // Marks the message as processed so the adjusted sizes are used as written.
            handled = true;
        }
        else if (_wmShowApp != 0 && msg == _wmShowApp)
        {
            handled = true;
            // Deferred to the dispatcher so the window procedure returns before the window is
            // shown and activated.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Show();
                WindowState = WindowState.Normal;
                // Undoes the taskbar removal done by CloseToTheNotificationArea.
                ShowInTaskbar = true;
                Activate();
                Focus();
                // Briefly setting Topmost brings the window in front of other apps. It is then set
                // back to the user's AlwaysOnTop setting.
                Topmost = true;
                Topmost = Settings.AlwaysOnTop;
            }));
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Adjusts MINMAXINFO so the maximized window fits within the monitor's
    /// work area (desktop minus taskbar), instead of covering it.
    /// </summary>
    private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
    {
        // Windows passes a pointer to its MINMAXINFO in lParam. The struct is copied out here,
        // edited, and written back below.
        var mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO))!;

        // Asks for the nearest monitor, so a window that straddles two screens or sits off-screen
        // still gets one.
        var monitor = MonitorFromWindow(hwnd, /*MONITOR_DEFAULTTONEAREST*/ 2);
        if (monitor != IntPtr.Zero)
        {
            // This is a class rather than a struct so the call receives a pointer and fills it in
            // place. cbSize must hold the structure size before the call.
            var monitorInfo = new MONITORINFO();
            GetMonitorInfo(monitor, monitorInfo);

            var rcWork = monitorInfo.rcWork;
            var rcMonitor = monitorInfo.rcMonitor;

            // The maximized position is measured from the monitor's own origin, not from the
            // virtual desktop. With a monitor of 0,0–1920,1080 and a 60px taskbar on the left, the
            // work area is 60,0–1920,1080, giving position 60,0 and size 1860x1080.
            mmi.ptMaxPosition.x = Math.Abs(rcWork.left - rcMonitor.left);
            mmi.ptMaxPosition.y = Math.Abs(rcWork.top - rcMonitor.top);
            mmi.ptMaxSize.x = Math.Abs(rcWork.right - rcWork.left);
            mmi.ptMaxSize.y = Math.Abs(rcWork.bottom - rcWork.top);
        }

        // Writes the adjusted values back into the native buffer, which Windows reads after the
        // hook returns.
        Marshal.StructureToPtr(mmi, lParam, true);
    }
    #endregion
}
