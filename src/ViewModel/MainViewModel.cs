/*
 * View model for the main window, also used by the widget and the alert toasts, exposing state
 * through INotifyPropertyChanged and commands created in the constructor. Long work (HyperBoost
 * runs, RAM and CPU optimization, priority restore) runs on the thread pool via Task.Run. Log
 * lines come back through AddLog, which marshals to the UI thread. A HyperBoost run is driven by
 * HyperBoostEngineRuntime, and the Pause, Resume and Cancel commands act on that same runtime and
 * on _boostCts. The cleaning log keeps at most one "Running" entry, tracked in _runningLog, which
 * is closed with a final status when the next entry arrives or the operation ends. Settings
 * properties write straight through to Settings, the registry and WidgetManager.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using cleaner.Helpers;
using cleaner.widget;
using WinMemoryCleaner.Enums.Memory;
using WinMemoryCleaner.Enums.Memory.Optimization;
using WinMemoryCleaner.HyperBoost;
using WinMemoryCleaner.HyperBoost.Engines;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.HyperBoost.Models;
using WinMemoryCleaner.HyperBoost.Services;
using WinMemoryCleaner.Model.History;
using WinMemoryCleaner.Service.History;

namespace WinMemoryCleaner
{
    /// <summary>
    /// The main window's state and commands, shared with the widget and the alert toasts.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A tab's position in this array is the value SelectTabCommand assigns to
        /// SelectedTabIndex.
        /// </summary>
        private static readonly string[] TabNames = { "Dashboard", "HyperBoost", "History", "Settings", "Support" };
        /// <summary>
        /// Every area ComputerService handles, used by the manual RAM clean.
        /// </summary>
        private const Areas AllAreas = Areas.CombinedPageList | Areas.ModifiedPageList | Areas.StandbyList |
                                       Areas.StandbyListLowPriority | Areas.SystemFileCache | Areas.WorkingSet;

        private readonly IComputerService _computerService;
        private readonly CpuOptimizerService _cpuOptimizer;
        private readonly HyperBoostEngineRuntime _runtime;
        private CancellationTokenSource? _boostCts;
        private CleaningLogItem? _runningLog;
        private bool _isBusy, _isBoosting, _isBoostPaused, _isCpuOptimizing, _isProgressIndeterminate;
        private int _selectedTabIndex;
        private Enums.Theme _selectedTheme = Enums.Theme.Dark;
        private HyperBoostPlan _selectedPlan;
        private HyperBoostResult? _lastResult;
        private string _busyMessage = string.Empty, _progressStage = string.Empty, _progressTask = string.Empty, _etaText = string.Empty;
        private double _progressPercent;

        public MainViewModel(IComputerService computerService, CpuOptimizerService cpuOptimizer)
        {
            _computerService = computerService;
            _cpuOptimizer = cpuOptimizer;
            // The runtime receives the same IComputerService, so HyperBoost memory steps use the
            // shared instance.
            _runtime = new HyperBoostEngineRuntime(computerService);

            Plans = new List<HyperBoostPlan>
            {
                HyperBoostPlan.QuickBoost(), HyperBoostPlan.BalancedBoost(), HyperBoostPlan.FullClean(),
                HyperBoostPlan.MemoryOnly(), HyperBoostPlan.DryRun()
            };
            // Index 1 is BalancedBoost, the plan selected by default.
            _selectedPlan = Plans[1];
            // The drive list is read once here and afterwards only updated by BoostAllAsync.
            Drives = new ObservableCollection<DriveTopologyInfo>(DiskPressureMonitor.GetEligibleFixedNtfsDrives());

            BoostAllCommand = new RelayCommand(_ => _ = BoostAllAsync(), _ => !IsBoosting);
            PauseBoostCommand = new RelayCommand(_ => { _runtime.Pause(); IsBoostPaused = true; }, _ => IsBoosting && !IsBoostPaused);
            ResumeBoostCommand = new RelayCommand(_ => { _runtime.Resume(); IsBoostPaused = false; }, _ => IsBoosting && IsBoostPaused);
            // Cancel also resumes the runtime, so a run that is paused when cancelled is not left
            // paused.
            CancelBoostCommand = new RelayCommand(_ => { _boostCts?.Cancel(); _runtime.Resume(); }, _ => IsBoosting);
            RestorePrioritiesCommand = new RelayCommand(_ => _ = RestorePrioritiesAsync());
            OptimizeMemoryWithModalCommand = new RelayCommand(_ => _ = OptimizeMemoryAsync(), _ => !IsBusy);
            OptimizeCpuCommand = new RelayCommand(_ => _ = OptimizeCpuAsync(), _ => !_isCpuOptimizing);
            SelectTabCommand = new RelayCommand(tab =>
            {
                // An unknown name, or a non-string parameter (which becomes null), gives -1 and is
                // ignored. For example, "History" selects index 2.
                int index = Array.IndexOf(TabNames, tab as string);
                if (index >= 0) SelectedTabIndex = index;
            });
            ClearHistoryCommand = new RelayCommand(_ => OptimizationHistoryService.Instance.ClearHistory());
            SendTestAlertCommand = new RelayCommand(_ => SystemToastService.SendTestAlert());

            // The history is re-read on each access, so raising the change makes bindings fetch
            // the new list.
            OptimizationHistoryService.Instance.HistoryChanged += () => OnPropertyChanged(nameof(History));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Raised once the texts of a new language are applied.</summary>
        public event Action? OnLanguageChangeCompleted;

        /// <summary>Raised when the RAM clean started by OptimizeMemoryWithModalCommand has finished.</summary>
        public event Action? OnOptimizeCommandCompleted;

        public ObservableCollection<CleaningLogItem> CleaningLogItems { get; } = new ObservableCollection<CleaningLogItem>();

        public ICommand BoostAllCommand { get; }
        public ICommand PauseBoostCommand { get; }
        public ICommand ResumeBoostCommand { get; }
        public ICommand CancelBoostCommand { get; }
        public ICommand RestorePrioritiesCommand { get; }
        public ICommand OptimizeMemoryWithModalCommand { get; }
        public ICommand OptimizeCpuCommand { get; }
        public ICommand SelectTabCommand { get; }
        public ICommand ClearHistoryCommand { get; }
        public ICommand SendTestAlertCommand { get; }

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => Set(ref _selectedTabIndex, value);
        }

        public Enums.Theme SelectedTheme
        {
            get => _selectedTheme;
            set
            {
                // Set returns false for an unchanged value, so the theme is reloaded only on a
                // real change. IsLightTheme is raised as well because it derives from this
                // property.
                if (!Set(ref _selectedTheme, value)) return;
                App.ApplyTheme(value);
                OnPropertyChanged(nameof(IsLightTheme));
            }
        }

        public bool IsLightTheme => SelectedTheme == Enums.Theme.Light;

        public bool IsBusy
        {
            get => _isBusy;
            set => Set(ref _isBusy, value);
        }

        public string BusyMessage
        {
            get => _busyMessage;
            private set => Set(ref _busyMessage, value);
        }

        #region HyperBoost

        public List<HyperBoostPlan> Plans { get; }

        public HyperBoostPlan SelectedPlan
        {
            get => _selectedPlan;
            set => Set(ref _selectedPlan, value);
        }

        public ObservableCollection<DriveTopologyInfo> Drives { get; }

        public HyperBoostResult? LastResult
        {
            get => _lastResult;
            private set => Set(ref _lastResult, value);
        }

        public bool IsBoosting
        {
            get => _isBoosting;
            private set => Set(ref _isBoosting, value);
        }

        public bool IsBoostPaused
        {
            get => _isBoostPaused;
            private set => Set(ref _isBoostPaused, value);
        }

        public string ProgressStage
        {
            get => _progressStage;
            private set => Set(ref _progressStage, value);
        }

        public string ProgressTask
        {
            get => _progressTask;
            private set => Set(ref _progressTask, value);
        }

        public double ProgressPercent
        {
            get => _progressPercent;
            private set => Set(ref _progressPercent, value);
        }

        public bool IsProgressIndeterminate
        {
            get => _isProgressIndeterminate;
            private set => Set(ref _isProgressIndeterminate, value);
        }

        public string EtaText
        {
            get => _etaText;
            private set => Set(ref _etaText, value);
        }

        private async Task BoostAllAsync()
        {
            // Protects against a second start, even if the command's CanExecute state has not
            // refreshed yet.
            if (IsBoosting) return;

            var plan = SelectedPlan;
            // The drives ticked in the list are copied into the plan, which is a shared instance
            // from Plans, before each run.
            plan.SelectedDriveLetters = Drives.Where(d => d.IsSelected).Select(d => d.DriveLetter).ToList();

            _boostCts = new CancellationTokenSource();
            IsBoosting = true;
            IsBoostPaused = false;
            BusyMessage = $"HyperBoost: {plan.Name}";
            IsBusy = true;
            try
            {
                // The run executes on a thread-pool thread. Its log lines and progress reports are
                // raised from there, and AddLog marshals its part to the UI thread.
                var result = await Task.Run(() => _runtime.Run(plan, _boostCts.Token, line => AddLog(line, "Running"), ShowProgress));
                // Any status other than Failed or Cancelled closes the running log entry as OK.
                CompleteRunningLog(result.Status switch
                {
                    OperationStatus.Failed => "Failed",
                    OperationStatus.Cancelled => "Cancelled",
                    _ => "OK"
                });
                LastResult = result;

                // The listed drives show what the run left.
                foreach (var drive in result.Drives)
                {
                    var listed = Drives.FirstOrDefault(d => d.DriveLetter == drive.DriveLetter);
                    if (listed == null) continue;
                    // Each drive object returned by the run replaces the listed one. It takes the
                    // post-run free space and keeps the user's tick, and drives not in the list
                    // are skipped.
                    drive.FreeBytes = drive.FreeBytesAfter;
                    drive.IsSelected = listed.IsSelected;
                    Drives[Drives.IndexOf(listed)] = drive;
                }
            }
            catch (Exception ex)
            {
                CompleteRunningLog("Failed");
                AddLog("HyperBoost failed: " + ex.Message, "Failed");
            }
            finally
            {
                // Clearing _boostCts makes a later Cancel do nothing. Resetting the flags
                // re-enables Boost and disables Pause, Resume and Cancel.
                _boostCts.Dispose();
                _boostCts = null;
                IsBoosting = false;
                IsBoostPaused = false;
                IsBusy = false;
            }
        }

        private void ShowProgress(EngineProgressReport report)
        {
            ProgressStage = report.Stage ?? report.EngineName ?? string.Empty;
            ProgressTask = report.CurrentTask ?? string.Empty;
            // Bytes take precedence over items, and with neither the percentage is 0. Example: no
            // byte total, 3 of 12 items gives 25.
            ProgressPercent = report.TotalBytes > 0 ? 100.0 * report.BytesProcessed / report.TotalBytes
                : report.TotalItems > 0 ? 100.0 * report.ItemsProcessed / report.TotalItems
                : 0;
            // The bar is indeterminate when the report asks for it or has no total to measure
            // against.
            IsProgressIndeterminate = report.IsIndeterminate || (report.TotalBytes <= 0 && report.TotalItems <= 0);
            // An estimate of 1 h 5 min 30 s shows as "About 01:05:30 left". Otherwise the text is
            // empty.
            EtaText = report.EtaState == EtaState.Available && report.EstimatedRemaining.HasValue
                ? $"About {report.EstimatedRemaining.Value:hh\\:mm\\:ss} left"
                : string.Empty;
        }

        private async Task RestorePrioritiesAsync()
        {
            // The count returned by RestoreRecordedPriorities is logged as it stands.
            int restored = await Task.Run(ProcessAnalyzer.RestoreRecordedPriorities);
            AddLog($"Restored the original priority of {restored} process(es).");
        }

        #endregion

        #region RAM and CPU

        private async Task OptimizeMemoryAsync()
        {
            if (IsBusy) return;

            BusyMessage = "Cleaning RAM...";
            IsBusy = true;
            AddLog("Cleaning RAM: working sets, page lists, standby lists and system file cache...", "Running");
            try
            {
                // The freed amount is available RAM after minus before, floored at 0. For example,
                // 4 GB before and 5 GB after logs 1 GB, while a drop logs 0.
                long before = GlobalHardwareMonitor.Instance.AvailableRamBytes;
                await Task.Run(() =>
                {
                    _computerService.Optimize(Reason.Manual, AllAreas);
                    // After the system-wide clean, this process also trims its own memory.
                    App.ReleaseMemory();
                });
                long after = GlobalHardwareMonitor.Instance.AvailableRamBytes;
                CompleteRunningLog("OK");
                AddLog($"RAM cleaned: {EngineResult.FormatBytes(Math.Max(0, after - before))} freed.");
            }
            catch (Exception ex)
            {
                CompleteRunningLog("Failed");
                AddLog("RAM clean failed: " + ex.Message, "Failed");
            }
            finally
            {
                // Subscribers are notified whether the clean succeeded or failed.
                OnOptimizeCommandCompleted?.Invoke();
            }
        }

        private async Task OptimizeCpuAsync()
        {
            // _isCpuOptimizing is a plain field with no change notification, and it guards against
            // overlapping CPU runs.
            if (_isCpuOptimizing) return;

            _isCpuOptimizing = true;
            AddLog("Optimizing CPU: lowering busy background processes...", "Running");
            try
            {
                // Lines from the optimizer are logged as Running, and each one closes the previous
                // running entry as OK.
                await Task.Run(() => _cpuOptimizer.OptimizeCpu(line => AddLog(line, "Running")));
                CompleteRunningLog("OK");
            }
            catch (Exception ex)
            {
                CompleteRunningLog("Failed");
                AddLog("CPU optimization failed: " + ex.Message, "Failed");
            }
            finally
            {
                _isCpuOptimizing = false;
            }
        }

        #endregion

        #region History

        /// <summary>
        /// Each read fetches a fresh list from OptimizationHistoryService.
        /// </summary>
        public IReadOnlyList<OptimizationHistoryRecord> History => OptimizationHistoryService.Instance.GetHistory();

        #endregion

        #region Settings

        public bool IsWidgetVisible
        {
            get => Settings.WidgetVisible;
            set
            {
                Settings.WidgetVisible = value;
                // The setting is saved first, then the widget is shown or hidden to match it.
                if (value) WidgetManager.ShowWidget();
                else WidgetManager.HideWidget();
                OnPropertyChanged();
            }
        }

        public bool WidgetShowRam
        {
            // RAM and CPU are shown when the key is missing, while the internet speed defaults to
            // hidden.
            get => IsWidgetMetricShown("widget_ram_usage");
            set => ShowWidgetMetric("widget_ram_usage", value);
        }

        public bool WidgetShowCpu
        {
            get => IsWidgetMetricShown("widget_cpu_usage");
            set => ShowWidgetMetric("widget_cpu_usage", value);
        }

        public bool WidgetShowNetwork
        {
            get => IsWidgetMetricShown("widget_internet_speed", shownByDefault: false);
            set => ShowWidgetMetric("widget_internet_speed", value);
        }

        /// <summary>The widget's opacity in percent, 20 to 100.</summary>
        public double WidgetOpacityPercent
        {
            // Settings stores opacity as a fraction, e.g. 0.85 is shown as 85.
            get => Settings.WidgetOpacity * 100;
            set
            {
                // The new opacity is applied to the widget at once from the stored fraction.
                Settings.WidgetOpacity = value / 100;
                WidgetManager.SetOpacity(Settings.WidgetOpacity);
                OnPropertyChanged();
            }
        }

        public bool SystemAlertToastsEnabled
        {
            get => Settings.SystemAlertToastsEnabled;
            set
            {
                Settings.SystemAlertToastsEnabled = value;
                OnPropertyChanged();
            }
        }

        public bool AlwaysOnTop
        {
            get => Settings.AlwaysOnTop;
            set
            {
                Settings.AlwaysOnTop = value;
                // The change takes effect on the open main window straight away, not only at the
                // next start.
                if (Application.Current?.MainWindow != null) Application.Current.MainWindow.Topmost = value;
                OnPropertyChanged();
            }
        }

        // The widget shows a metric whose registry value is "1"; with none, RAM and CPU are shown and the internet speed is not.
        private static bool IsWidgetMetricShown(string key, bool shownByDefault = true) => RegistryManager.GetString(key, shownByDefault ? "1" : "0") == "1";

        /// <summary>
        /// CallerMemberName supplies the calling property's name, e.g. WidgetShowCpu, for the
        /// change notification.
        /// </summary>
        private void ShowWidgetMetric(string key, bool shown, [CallerMemberName] string? propertyName = null)
        {
            RegistryManager.Set(key, shown ? "1" : "0");
            // Showing the widget re-reads its settings; refreshing a hidden one would show it.
            if (IsWidgetVisible) WidgetManager.RefreshWidget();
            OnPropertyChanged(propertyName);
        }

        #endregion

        #region Cleaning log

        /// <summary>Adds a line to the cleaning log; the previous "Running" line is marked OK.</summary>
        private void AddLog(string message, string status = "OK")
        {
            // Runs on the UI thread. The timestamp is local time as HH:mm:ss, and a new "Running"
            // entry becomes the one tracked in _runningLog.
            RunOnUi(() =>
            {
                CompleteRunningLog("OK");
                var item = CreateLogItem(message, status, DateTime.Now.ToString("HH:mm:ss"));
                CleaningLogItems.Add(item);
                if (status == "Running") _runningLog = item;
            });
        }

        private void CompleteRunningLog(string status)
        {
            RunOnUi(() =>
            {
                if (_runningLog == null) return;
                int index = CleaningLogItems.IndexOf(_runningLog);
                // The entry is replaced at its index with the same message and timestamp, which
                // raises a replace notification so the list shows the new status. When the entry
                // has been removed, only the tracking is cleared.
                if (index >= 0) CleaningLogItems[index] = CreateLogItem(_runningLog.Message, status, _runningLog.Timestamp);
                _runningLog = null;
            });
        }

        /// <summary>
        /// Each status picks its text and background colors. Any status other than Running, Failed
        /// or Cancelled, such as OK, gets the last pair.
        /// </summary>
        private static CleaningLogItem CreateLogItem(string message, string status, string timestamp) => new CleaningLogItem
        {
            Timestamp = timestamp,
            Message = message,
            Status = status,
            StatusColor = status switch { "Running" => "#38BDF8", "Failed" => "#EF4444", "Cancelled" => "#94A3B8", _ => "#10B981" },
            StatusBg = status switch { "Running" => "#0C2A3A", "Failed" => "#331414", "Cancelled" => "#1C2433", _ => "#06331A" }
        };

        private static void RunOnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Runs inline on the UI thread or when there is no application. Otherwise Invoke
            // blocks the calling worker until the action has run.
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.Invoke(action);
        }

        #endregion

        private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Returns false and raises nothing when the value is equal under the default comparer.
            // Callers such as SelectedTheme rely on this result.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
