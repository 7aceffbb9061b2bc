/*
 * Backs the main window: it holds the list of rows, the chosen algorithm and the thread count, and
 * drives a shred run on the engine. Dropped paths are enqueued into the engine and mirrored as
 * rows. Engine events are marshalled to the UI thread and copied into the row whose path matches,
 * ignoring case. A timer averages row progress into the overall value. A run needs rows, a valid
 * thread count and no run already in progress. Once confirmed it cannot be cancelled, and a
 * summary dialog then resets the view to an empty list.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DrameRo.FileShredder.Core.Algorithms;
using DrameRo.FileShredder.Core.Engine;
using DrameRo.FileShredder.UI.Infrastructure;

namespace DrameRo.FileShredder.UI.ViewModels
{
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Dispatcher of the application's UI thread. Engine callbacks and the work after the
        /// engine await use it to reach the UI thread.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private readonly ShredEngine _engine;
        /// <summary>
        /// This is the same object handed to the engine constructor; StartAsync writes the thread
        /// count into it just before each run.
        /// </summary>
        private readonly ShredEngineConfig _config;
        private readonly DispatcherTimer _uiTimer;

        private readonly int _cores = Environment.ProcessorCount;

        private IShredAlgorithm _selectedAlgorithm;
        public IShredAlgorithm SelectedAlgorithm
        {
            get => _selectedAlgorithm;
            // The help text depends on the selection, so the binding for it is notified as well.
            set { _selectedAlgorithm = value; OnPropertyChanged(); OnPropertyChanged(nameof(AlgorithmHelpText)); }
        }

        public string AlgorithmHelpText
        {
            get
            {
                // 根据算法返回详细解释文案
                var id = _selectedAlgorithm?.Id ?? "";
                // A null selection becomes an empty id, and an empty or unknown id falls through
                // to the generic prompt.
                switch (id)
                {
                    case "zero":
                        return "0填充算法（1遍）：\n原理：将整个文件以0x00覆盖一次。\n特点：简单直接；在现代设备上通常足够，但磁性残留理论上可能被微弱探测。\n元数据：配合擦除ADS/簇端区/时间戳/文件名，避免恢复线索。";
                    case "nist-sp800-88":
                        return "NIST SP800-88（1遍随机）：\n原理：使用加密学安全随机数生成器，一次性随机数据完整覆盖。\n特点：基于现代存储技术，单遍随机覆盖满足大多数安全需求。\n元数据：同时彻底清理ADS、簇端区、重解析点、时间戳、名称。";
                    case "random-3":
                        return "随机覆写（3遍）：\n原理：使用不同种子独立生成的随机数据进行三遍覆盖（A/B/C）。\n特点：多层随机叠加，进一步降低数据残留概率。\n元数据：配合元数据全擦除与最终重命名。";
                    case "dod-5220.22-m":
                        return "DoD 5220.22-M（3遍）：\n序列：随机 → 0x00 → 随机。\n理念：结合随机与固定模式，最大化磁性状态变化与混淆。\n元数据：擦除ADS/簇端区/重解析点，并随机化时间戳与名称。";
                    case "schneier-7":
                        return "Schneier算法（7遍）：\n序列：随机 → 0xFF → 0x00 → 随机 → 0x00 → 0xFF → 随机。\n特点：0与1交替确保位状态完整变化，随机提供不可预测性。\n元数据：全面清理所有元数据痕迹。";
                    case "gutmann-35":
                        return "Gutmann 35遍：\n序列：4遍随机 + 27遍特定模式（含0x55/0xAA及编码相关模式）+ 4遍随机。\n特点：理论上最全面，耗时最长；现代设备上可选择更高效算法。\n元数据：同样执行ADS、簇端区、重解析点、时间戳、名称清理。";
                    default:
                        return "请选择算法以查看详细说明。所有算法均配合元数据彻底擦除（ADS、簇端区、重解析点、时间戳、名称）。";
                }
            }
        }

        private string _threadInput;

        public string ThreadInput
        {
            get => _threadInput;
            // Validity and the display text are derived from this input. Raising CanExecuteChanged
            // lets the Start button react as the user types.
            set { _threadInput = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsThreadValid)); OnPropertyChanged(nameof(ThreadDisplay)); RaiseCanExecuteChanged(); }
        }

        /// <summary>
        /// Uses 80% of the logical cores, rounded down, with at least 1: 8 cores give 6, and 1 core
        /// gives floor(0.8) = 0, raised to 1.
        /// </summary>
        public int DefaultThreads => Math.Max(1, (int)Math.Floor(_cores * 0.8));
        /// <summary>
        /// Upper bound is 120% of the cores, rounded up: 8 cores give ceil(9.6) = 10, and 1 core
        /// gives 2.
        /// </summary>
        public int MaxThreads => Math.Max(1, (int)Math.Ceiling(_cores * 1.2));

        public bool IsThreadValid
        {
            get
            {
                // Empty, non-numeric or out-of-range input is invalid; with 8 cores, "0" and "11"
                // both fail.
                if (!int.TryParse(_threadInput, out var v)) return false;
                return v >= 1 && v <= MaxThreads;
            }
        }

        /// <summary>
        /// When the input is invalid, the text shows the automatic default instead of the typed
        /// value.
        /// </summary>
        public string ThreadDisplay => IsThreadValid ? _threadInput : $"自动检测: {DefaultThreads}";

        private bool _isRunning;
        public bool IsRunning
        {
            get => _isRunning;
            // Both commands depend on this flag, so they are re-queried whenever it changes.
            private set { _isRunning = value; OnPropertyChanged(); RaiseCanExecuteChanged(); }
        }

        private double _overallProgress;
        public double OverallProgress
        {
            get => _overallProgress;
            private set { _overallProgress = value; OnPropertyChanged(); }
        }

        public ObservableCollection<IShredAlgorithm> Algorithms { get; } = new ObservableCollection<IShredAlgorithm>();
        public ObservableCollection<ShredItemViewModel> Items { get; } = new ObservableCollection<ShredItemViewModel>();

        public RelayCommand StartCommand { get; }
        public RelayCommand AboutCommand { get; }
        public RelayCommand<ShredItemViewModel> RemoveItemCommand { get; }

        public MainViewModel()
        {
            // Application.Current must exist here, so the view model is only built inside a
            // running WPF application.
            _dispatcher = Application.Current.Dispatcher;
            _config = new ShredEngineConfig();
            _engine = new ShredEngine(_config);

            foreach (var a in AlgorithmRegistry.All) Algorithms.Add(a);
            // If the registry is empty, a standalone algorithm is selected that is not part of
            // Algorithms.
            _selectedAlgorithm = Algorithms.FirstOrDefault() ?? new DoD5220_22MAlgorithm();
            // The backing fields are set directly because no binding exists yet during
            // construction.
            _threadInput = DefaultThreads.ToString();

            _engine.ItemUpdated += OnItemUpdated;
            _engine.Progress += OnProgress;

            // The lambda is async void, so Execute returns at the first await while the run
            // continues.
            StartCommand = new RelayCommand(async _ => await StartAsync(), _ => CanStart());
            AboutCommand = new RelayCommand(_ => ShowAbout());
            // The predicate ignores which row was passed and only blocks removal during a run.
            RemoveItemCommand = new RelayCommand<ShredItemViewModel>(RemoveItem, _ => !IsRunning);

            // The timer ticks on the UI thread every 100 ms for the lifetime of the view model,
            // even while idle.
            _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            _uiTimer.Tick += (_, __) => ComputeOverallProgress();
            _uiTimer.Start();
        }

        /// <summary>
        /// RelayCommand does not re-query on its own, so every change that affects CanStart or
        /// removal must end here.
        /// </summary>
        private void RaiseCanExecuteChanged()
        {
            StartCommand.RaiseCanExecuteChanged();
            RemoveItemCommand.RaiseCanExecuteChanged();
        }

        private bool CanStart() => !IsRunning && Items.Any() && IsThreadValid;

        private void ShowAbout()
        {
            // Owning the dialog to the main window keeps it centred on and above it; ShowDialog
            // blocks until it closes.
            var win = new AboutWindow { Owner = Application.Current.MainWindow };
            win.ShowDialog();
        }

        private void OnItemUpdated(object sender, ShredItem e)
        {
            // Invoke is synchronous, so the thread that raised the event waits until the row is
            // updated. A path not yet listed gets a new row.
            _dispatcher.Invoke(() =>
            {
                var vm = Items.FirstOrDefault(x => string.Equals(x.Path, e.Path, StringComparison.OrdinalIgnoreCase));
                if (vm == null)
                {
                    vm = new ShredItemViewModel();
                    Items.Add(vm);
                }
                vm.Apply(e);
            });
        }

        private void OnProgress(object sender, ShredProgress e)
        {
            // Unlike OnItemUpdated, progress for an unknown path is ignored and no row is added.
            _dispatcher.Invoke(() =>
            {
                var vm = Items.FirstOrDefault(x => string.Equals(x.Path, e.Item.Path, StringComparison.OrdinalIgnoreCase));
                if (vm != null) vm.Apply(e.Item);
            });
        }

        private void ComputeOverallProgress()
        {
            if (Items.Count == 0) { OverallProgress = 0; return; }
            // The plain mean of row fractions: rows at 0.5 and 1.0 give 0.75, whatever their
            // sizes.
            OverallProgress = Items.Average(i => i.Progress01);
        }

        public void AddDroppedPaths(string[] paths)
        {
            // Paths that are neither an existing directory nor a file are dropped silently, and a
            // path already listed is not enqueued again.
            foreach (var p in paths)
            {
                // The check runs against the live list, so a path repeated within the same drop is
                // also skipped.
                if (Items.Any(x => string.Equals(x.Path, p, StringComparison.OrdinalIgnoreCase))) continue;
                // Any exception from the existence checks or from Enqueue is swallowed. Enqueue
                // runs before Items.Add, so a failed enqueue leaves no row behind.
                try
                {
                    if (System.IO.Directory.Exists(p))
                    {
                        _engine.Enqueue(p, isDirectory: true);
                        Items.Add(new ShredItemViewModel { Path = p, IsDirectory = true });
                    }
                    else if (System.IO.File.Exists(p))
                    {
                        _engine.Enqueue(p, isDirectory: false);
                        Items.Add(new ShredItemViewModel { Path = p, IsDirectory = false });
                    }
                }
                catch { }
            }
            // New rows can make CanStart true, so the Start button is re-queried once after the
            // loop.
            RaiseCanExecuteChanged();
        }

        private void RemoveItem(ShredItemViewModel item)
        {
            // The check is repeated here because Execute can be called without consulting
            // CanExecute.
            if (item != null && !IsRunning)
            {
                Items.Remove(item);
                // The row and the engine entry are matched by path, so both lists stay in step.
                _engine.Remove(item.Path);
                RaiseCanExecuteChanged();
            }
        }

        private async Task StartAsync()
        {
            if (!CanStart()) return;
            // These counts feed only the confirmation text; the final summary recounts after the
            // run.
            var fileCount = Items.Count(i => !i.IsDirectory);
            var dirCount = Items.Count(i => i.IsDirectory);
            var algoName = SelectedAlgorithm.DisplayName;
            // CanStart already required valid input, so this parses the typed value.
            var threadCount = IsThreadValid ? int.Parse(_threadInput) : DefaultThreads;
            var confirm = MessageBox.Show($"即将开始粉碎操作：\n" +
                                          $"- 选择算法：{algoName}\n" +
                                          $"- 线程数：{threadCount}\n" +
                                          $"- 待处理文件：{fileCount} 个\n" +
                                          $"- 待处理文件夹：{dirCount} 个\n\n" +
                                          $"注意：操作不可恢复、不可撤销，进行中不可中途取消。\n" +
                                          $"是否确认开始？",
                                          "确认粉碎",
                                          MessageBoxButton.YesNo,
                                          MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            // This is set on the UI thread before the await, so both commands are disabled for the
            // whole run.
            IsRunning = true;
            try
            {
                _config.MaxDegreeOfParallelism = threadCount;
                // CancellationToken.None matches the dialog's warning that a run cannot be
                // stopped. ConfigureAwait(false) means the code below may run off the UI thread,
                // hence the Invoke calls.
                await _engine.StartAsync(SelectedAlgorithm, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                // The finally block clears the flag even if the engine throws. In that case the
                // summary below is skipped and the exception propagates.
                _dispatcher.Invoke(() => IsRunning = false);
            }
            _dispatcher.Invoke(() =>
            {
                // 统计文件与文件夹
                var filesTotal = Items.Count(i => !i.IsDirectory);
                var dirsTotal = Items.Count(i => i.IsDirectory);
                // A row whose status is none of the three outcomes counts toward the total only.
                // For example, 3 files with 2 Success and 1 Failed report 3, 2, 0 and 1.
                var filesSuccess = Items.Count(i => i.Status == ShredStatus.Success && !i.IsDirectory);
                var filesSkipped = Items.Count(i => i.Status == ShredStatus.Skipped && !i.IsDirectory);
                var filesFailed = Items.Count(i => i.Status == ShredStatus.Failed && !i.IsDirectory);
                var dirsSuccess = Items.Count(i => i.Status == ShredStatus.Success && i.IsDirectory);
                var dirsSkipped = Items.Count(i => i.Status == ShredStatus.Skipped && i.IsDirectory);
                var dirsFailed = Items.Count(i => i.Status == ShredStatus.Failed && i.IsDirectory);
                var summary = "清理完成：\n";
                // A line is added only for a kind that has rows, so a files-only run shows no
                // folder line.
                if (filesTotal > 0) summary += $"文件：共 {filesTotal} 个，成功 {filesSuccess}，跳过 {filesSkipped}，失败 {filesFailed}\n";
                if (dirsTotal > 0) summary += $"文件夹：共 {dirsTotal} 个，成功 {dirsSuccess}，跳过 {dirsSkipped}，失败 {dirsFailed}";
                var result = MessageBox.Show(summary, "完成", MessageBoxButton.OK, MessageBoxImage.Information);
                // The list is reset only when the dialog returns OK.
                if (result == MessageBoxResult.OK)
                {
                    ResetToInitialState();
                }
            });
        }

        /// <summary>
        /// 粉碎完成后重置UI状态
        /// </summary>
        private void ResetToInitialState()
        {
            // Only the UI rows are cleared here; the engine is not told.
            Items.Clear();
            OverallProgress = 0;
            // Writing the field and raising the three notifications by hand matches what the
            // ThreadInput setter does, except for re-querying the commands, which follows.
            _threadInput = DefaultThreads.ToString();
            OnPropertyChanged(nameof(ThreadInput));
            OnPropertyChanged(nameof(IsThreadValid));
            OnPropertyChanged(nameof(ThreadDisplay));
            RaiseCanExecuteChanged();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public sealed class ShredItemViewModel : INotifyPropertyChanged
    {
        private string _path = string.Empty;
        private bool _isDirectory;
        private long _sizeBytes;
        private ShredStage _stage;
        private string _message;
        private double _progress01;
        private ShredStatus _status;

        /// <summary>
        /// FileName is computed from the path, so it is notified with every path change.
        /// </summary>
        public string Path { get => _path; set { _path = value; OnPropertyChanged(); OnPropertyChanged(nameof(FileName)); } }
        public string FileName => System.IO.Path.GetFileName(_path);
        public bool IsDirectory { get => _isDirectory; set { _isDirectory = value; OnPropertyChanged(); } }
        public long SizeBytes { get => _sizeBytes; set { _sizeBytes = value; OnPropertyChanged(); OnPropertyChanged(nameof(SizeDisplay)); } }
        /// <summary>
        /// Bytes divided by 2^20, with two decimals: 5242880 shows "5.00 MB". Zero or negative
        /// sizes show nothing.
        /// </summary>
        public string SizeDisplay => SizeBytes > 0 ? $"{(SizeBytes / 1048576.0):F2} MB" : string.Empty;
        public ShredStage Stage { get => _stage; set { _stage = value; OnPropertyChanged(); } }
        public ShredStatus Status { get => _status; set { _status = value; OnPropertyChanged(); } }
        public string Message { get => _message; set { _message = value; OnPropertyChanged(); } }
        public double Progress01 { get => _progress01; set { _progress01 = value; OnPropertyChanged(); OnPropertyChanged(nameof(ProgressPercent)); } }
        /// <summary>
        /// The fraction is rounded to a whole percent: 0.456 gives "46%".
        /// </summary>
        public string ProgressPercent => $"{Math.Round(Progress01 * 100):F0}%";

        /// <summary>
        /// Each setter raises its notifications even when the value is unchanged, so every engine
        /// event refreshes the whole row. Callers reach this through the dispatcher, so it runs on
        /// the UI thread.
        /// </summary>
        public void Apply(ShredItem item)
        {
            Path = item.Path;
            IsDirectory = item.IsDirectory;
            SizeBytes = item.SizeBytes;
            Stage = item.Stage;
            Status = item.Status;
            Message = item.Message;
            Progress01 = item.Progress01;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
