/*
 * Starts the tray application as a single instance and connects it to the admin API in the
 * background. OnStartup holds a named mutex; a second launch broadcasts a registered window
 * message and exits. The first instance builds the dependency-injection container, the tray icon
 * and the main window, then starts StartAdminClientAsync without awaiting it. That task registers
 * the installation, checks the session, polls for notifications and offers updates. Closing the
 * window does not end the process, so the static Shutdown(bool) is the real exit path, and it can
 * also stop the timers and remove the tray icon.
 */
using System.Diagnostics;
using System.Windows;
using cleaner.Helpers;
using Microsoft.Extensions.DependencyInjection;
using WinMemoryCleaner.DependencyInjection;
using WinMemoryCleaner.UltimateAdmin;
using WinMemoryCleaner.UltimateAdmin.Models;
using Forms = System.Windows.Forms;

namespace WinMemoryCleaner
{
    /// <summary>
    /// Starts the application: one instance, the services, the tray icon, the main window and the admin API client.
    /// </summary>
    public partial class App : Application
    {
        private const string SingleInstanceMutexName = "Talvorix_System_Booster_SingleInstance";
        private const string ShowAppMessage = "WM_SHOW_TALVORIX_SYSTEM_BOOSTER";

        private static Mutex? _singleInstanceMutex;
        private static Forms.NotifyIcon? _notifyIcon;

        protected override void OnStartup(StartupEventArgs e)
        {
            // initiallyOwned is true, so the first process owns the named mutex. Keeping the mutex
            // in a static field keeps it referenced while the process runs. isFirstInstance is
            // false when another process already created a mutex with that name.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool isFirstInstance);
            if (!isFirstInstance)
            {
                // The running instance's MainWindow shows itself on this message.
                NativeMethods.PostMessage(NativeMethods.HwndBroadcast, NativeMethods.RegisterWindowMessage(ShowAppMessage), IntPtr.Zero, IntPtr.Zero);
                // Nothing else is set up in the second process, and return keeps it from building
                // the container or showing a window.
                Shutdown();
                return;
            }

            base.OnStartup(e);
            // With OnExplicitShutdown, closing or hiding the main window leaves the process
            // running in the tray until a Shutdown call.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Registration must happen before anything calls Container.Resolve, such as
            // StartAdminClientAsync below.
            Container.Build(RegisterServices);
            CreateTrayIcon();

            var mainWindow = new MainWindow { Topmost = Settings.AlwaysOnTop };
            MainWindow = mainWindow;
            mainWindow.Show();
            // The widget is restored at startup when it was left visible in the settings.
            if (Settings.WidgetVisible) cleaner.widget.WidgetManager.ShowWidget();

            // The discard starts the admin work without blocking startup. Its exceptions are
            // caught and logged inside StartAdminClientAsync.
            _ = StartAdminClientAsync();
        }

        /// <summary>
        /// Every service is a singleton, so the view model and the admin services resolve to one
        /// shared instance each. MainViewModel receives IComputerService and CpuOptimizerService
        /// through its constructor.
        /// </summary>
        private static void RegisterServices(IServiceCollection services)
        {
            services.AddSingleton<IComputerService, ComputerService>();
            services.AddSingleton<CpuOptimizerService>();
            services.AddSingleton<NetworkOptimizerService>();
            services.AddSingleton<GpuOptimizerService>();
            services.AddSingleton<MainViewModel>();

            // UltimateAdminClient is built by a factory lambda rather than by constructor
            // injection.
            services.AddSingleton<IUltimateAdminClient>(_ => new UltimateAdminClient());
            services.AddSingleton<IAuthService, AuthService>();
            services.AddSingleton<ISupportService, SupportService>();
            services.AddSingleton<IInstallationService, InstallationService>();
            services.AddSingleton<IUpdateService, UpdateService>();
            services.AddSingleton<INotificationService, NotificationService>();
        }

        private static void CreateTrayIcon()
        {
            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Open " + Constants.App.Name, null, (_, _) => ShowMainWindow());
            // Exit uses Shutdown(true), so the heartbeat timer, notification polling and tray icon
            // are all stopped, not just the dispatcher.
            menu.Items.Add("Exit", null, (_, _) => Shutdown(true));

            _notifyIcon = new Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty) ?? System.Drawing.SystemIcons.Application,
                Text = Constants.App.Name,
                ContextMenuStrip = menu,
                Visible = true
            };
            // Double-clicking the tray icon does the same as the Open menu item.
            _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();
            // The icon is handed to SystemToastService, which uses it for its alerts.
            SystemToastService.RegisterNotifyIcon(_notifyIcon);
        }

        /// <summary>
        /// Brings the main window back from hidden or minimized and puts it back in the taskbar. It
        /// does nothing when no main window has been set yet.
        /// </summary>
        private static void ShowMainWindow()
        {
            var window = Current.MainWindow;
            if (window == null) return;

            window.Show();
            window.ShowInTaskbar = true;
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }

        /// <summary>Registration and heartbeat, session check, notification polling and the update check.</summary>
        private static async Task StartAdminClientAsync()
        {
            // One try covers every step, so an exception ends the remaining steps. For example, if
            // RegisterAsync throws, the heartbeat, session check, polling and update check are all
            // skipped and only the error message is logged.
            try
            {
                var installation = Container.Resolve<IInstallationService>();
                // Each resolved service is null-checked, so a service that resolves to null only
                // skips its own step.
                if (installation != null)
                {
                    await installation.RegisterAsync();
                    installation.StartHeartbeatTimer();
                }

                var auth = Container.Resolve<IAuthService>();
                if (auth != null) await auth.CheckCurrentSessionAsync();

                var notifications = Container.Resolve<INotificationService>();
                if (notifications != null)
                {
                    // The handler is attached before StartPolling so the first polled
                    // notifications already reach it.
                    notifications.NotificationReceived += notification => ShowNotification(notifications, notification);
                    notifications.StartPolling();
                }

                await CheckForUpdateAsync();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, nameof(StartAdminClientAsync));
            }
        }

        private static void ShowNotification(INotificationService notifications, NotificationDto notification)
        {
            // The notification event may arrive off the UI thread, so the toast is posted to the
            // dispatcher. Current? skips it once the application object is gone. The toast id is
            // prefixed with "NOTIFICATION_", e.g. id 42 becomes "NOTIFICATION_42".
            Current?.Dispatcher.BeginInvoke(new Action(() => SystemToastService.ShowNativeAlert(
                "NOTIFICATION_" + notification.Id,
                notification.Title,
                notification.Message,
                () =>
                {
                    // On click, the notification's action runs only when it has an ActionUrl. The
                    // click is then reported to the server without awaiting it.
                    if (!string.IsNullOrEmpty(notification.ActionUrl)) notifications.ExecuteAction(notification.ActionUrl);
                    _ = notifications.InteractAsync(notification.Id, "click");
                })));
        }

        private static async Task CheckForUpdateAsync()
        {
            var updates = Container.Resolve<IUpdateService>();
            var update = updates == null ? null : await updates.CheckForUpdateAsync();
            // update?.UpdateAvailable != true also covers a null result, so the method ends
            // without any prompt when there is no update.
            if (updates == null || update?.UpdateAvailable != true) return;

            // InvokeAsync with an async lambda yields a DispatcherOperation of Task. Unwrap makes
            // the await last until the dialogs and the download have finished, not just until the
            // lambda's first await.
            await Current.Dispatcher.InvokeAsync(async () =>
            {
                // Release notes, when present, follow the main text after a blank line.
                string notes = string.IsNullOrWhiteSpace(update.ReleaseNotes) ? string.Empty : "\n\n" + update.ReleaseNotes;
                bool install;
                // A mandatory update only offers OK, so it is always installed. An optional one
                // installs only on Yes.
                if (update.IsMandatory)
                {
                    MessageBox.Show($"A required update to version {update.Version} will be installed now.{notes}", Constants.App.Name,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    install = true;
                }
                else
                {
                    install = MessageBox.Show($"Version {update.Version} is available.{notes}\n\nInstall it now?", Constants.App.Name,
                        MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes;
                }

                // The warning appears only when an install was attempted and failed. Declining
                // shows nothing further.
                if (install && !await updates.DownloadAndInstallUpdateAsync(update))
                {
                    MessageBox.Show("The update could not be downloaded or verified.", Constants.App.Name, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }).Task.Unwrap();
        }

        /// <summary>Switches the Dark/Light brushes app-wide.</summary>
        public static void ApplyTheme(Enums.Theme theme)
        {
            var dictionaries = Current?.Resources.MergedDictionaries;
            if (dictionaries == null) return;
            // The first merged dictionary is taken to be the theme and is replaced in place. For
            // example, Enums.Theme.Light loads "/WinMemoryCleaner;component/Themes/Light.xaml".
            // Returns early when there is no current application.
            dictionaries[0] = new ResourceDictionary { Source = new Uri($"/WinMemoryCleaner;component/Themes/{theme}.xaml", UriKind.Relative) };
        }

        /// <summary>Ends the application for real (closing the main window only hides it).</summary>
        /// <param name="stopBackgroundWork">Also stop the heartbeat and notification timers and remove the tray icon.</param>
        public static void Shutdown(bool stopBackgroundWork)
        {
            if (stopBackgroundWork)
            {
                Container.Resolve<IInstallationService>()?.StopHeartbeatTimer();
                Container.Resolve<INotificationService>()?.StopPolling();
                if (_notifyIcon != null)
                {
                    // Visible is set to false before Dispose so the icon leaves the notification
                    // area straight away.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
            }

            // Dispatcher.Invoke lets this be called from any thread, such as a tray menu handler
            // or a background task.
            Current?.Dispatcher.Invoke(() => Current.Shutdown());
        }

        /// <summary>Trims this process's own memory.</summary>
        public static void ReleaseMemory()
        {
            // Collects garbage and runs pending finalizers first, so freed managed memory is
            // released before EmptyWorkingSet trims this process's working set. The Process object
            // is disposed by using.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            using var self = Process.GetCurrentProcess();
            NativeMethods.EmptyWorkingSet(self.Handle);
        }
    }
}
