/*
 * Drives the main window of a program that lists .wav, .opus, .mp3 and .mp4 files from USB devices
 * and queues them for upload. The constructor resolves the view model, logger and a UsbJob from
 * AppStartup.App and starts the job. Window_Loaded then initializes the view model, writes the
 * window handle to files/pid, runs the update check and a possible restart, and starts a
 * background device scan. A window hook added in OnSourceInitialized rescans on device arrival or
 * removal and cancels AutoPlay. Button handlers set file statuses on the dispatcher thread, and
 * handlers that need loaded state are gated by _initialized.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Evmevik.Application.UploadBadgeOffline.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Application = System.Windows.Application;
using ListBox = System.Windows.Controls.ListBox;
using Mouse = System.Windows.Input.Mouse;

namespace Evmevik.Application.UploadBadgeOffline;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Started in the constructor, given a delayed upgrade task in Window_Loaded, and disposed in
    /// OnClosed.
    /// </summary>
    private readonly UsbJob _usbJob;
    private readonly ViewModel.MainWindowModel _viewModel;

    /// <summary>
    /// Set only by Initialize during Window_Loaded. Until then Start, Settings and filter handlers
    /// do nothing, and Filter_OnClick undoes the click.
    /// </summary>
    private bool _initialized;

    private const int WM_DEVICECHANGE = 537; // 移动设备、软盘、光驱或者视频捕捉卡 等 插入/拔出/改变windows系统消息

    private const int DBT_DEVICEARRIVAL = 32768; //插入光驱和软驱

    private const int DBT_DEVICEREMOVECOMPLETE = 32772; //拔出光驱和软驱

    private readonly ILogger<MainWindow> _logger;

    /// <summary>
    /// Zero until OnSourceInitialized registers the message; WndProc compares every incoming
    /// message against it.
    /// </summary>
    uint queryCancelAutoPlay;

    private readonly System.Windows.Threading.DispatcherTimer _showTimer = new();

    public MainWindow()
    {
        InitializeComponent();
        _autoplay = new MyQueryCancelAutoPlay();
        Serilog.Log.Information("初始化MainWindow中...");
        // GetRequiredService throws if a type is not registered. DataContext points the XAML
        // bindings at the view model.
        _viewModel = AppStartup.App.GetRequiredService<ViewModel.MainWindowModel>();
        _logger = AppStartup.App.GetRequiredService<ILogger<MainWindow>>();
        DataContext = _viewModel;
        _usbJob = AppStartup.App.GetRequiredService<UsbJob>();
        // The job is started before the window loads, so tasks added in Window_Loaded have a
        // running job to go to.
        _usbJob.Start();
        _showTimer.Interval = TimeSpan.FromSeconds(3);

        SizeChanged += OnSizeChanged;
    }

    /// <summary>
    /// Keeps both lists 200 px shorter than the window, so a 500 px window gives them 300 px. At
    /// 200 px or less they drop to 0, because WPF rejects a negative Height.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (ActualHeight > 200)
        {
            FileDataName.Height = ActualHeight - 200;
            HistoryData.Height = ActualHeight - 200;
        }
        else
        {
            FileDataName.Height = 0;
            HistoryData.Height = 0;
        }
    }

    /// <summary>
    /// Matching is by substring, so any FilterFileTypes entry containing the extension checks that
    /// box.
    /// </summary>
    private void InitializeFilter()
    {
        ViewWav.IsChecked = _viewModel.FilterFileTypes.Any(t => t.Contains(".wav"));

        ViewOpus.IsChecked =
            _viewModel.FilterFileTypes.Any(t => t.Contains(".opus"));

        ViewMp3.IsChecked = _viewModel.FilterFileTypes.Any(t => t.Contains(".mp3"));

        ViewMp4.IsChecked = _viewModel.FilterFileTypes.Any(t => t.Contains(".mp4"));
    }

    /// <summary>
    /// Called only from Window_Loaded, after _viewModel.Initialize(), so the checkboxes reflect the
    /// loaded filter list.
    /// </summary>
    private void Initialize()
    {
        _initialized = true;
        InitializeFilter();
    }

    /// <summary>
    /// Order matters: view model and filters first, then the pid file, background mode, update
    /// handling and a possible restart, and the device scan last.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _viewModel.Initialize();
        Initialize();
        Serilog.Log.Information("初始化Window_Loaded中...");
        try
        {
            // MainWindowHandle can be zero, and then no pid file is written. The file holds the
            // window handle, not the process id, as a decimal string.
            var windowHandle = Process.GetCurrentProcess().MainWindowHandle;
            if (windowHandle != IntPtr.Zero)
            {
                var pidPath = Path.Combine(Environment.CurrentDirectory, "files");
                if (!Directory.Exists(pidPath))
                {
                    Directory.CreateDirectory(pidPath);
                }

                File.WriteAllText(Path.Combine(pidPath, "pid"), windowHandle.ToInt64().ToString());
            }
            
            var startupInfo = AppStartup.App.GetRequiredService<StartupInfo>();
            // With "-d" the window starts hidden, but the update check and device scan still run.
            if (startupInfo.Args.Length != 0 &&
                startupInfo.Args.Contains("-d"))
            {
                Serilog.Log.Information("程序后台运行");
                Hide();
            }

            var upgrade = AppStartup.App.GetRequiredService<ViewModel.UpgradeViewModel>();
            // This blocks the UI thread until the check finishes. ConfigureAwait(false) lets the
            // awaited work complete without needing that blocked thread.
            var check = upgrade.CheckUpdate().ConfigureAwait(false).GetAwaiter()
                .GetResult();
            if (check)
            {
                _logger.LogInformation("检测到新版本,正在后台更新,请稍等");
                upgrade.DownloadUpdateAsync().ConfigureAwait(false).GetAwaiter()
                    .GetResult();
            }
            
            // Runs whether or not a download happened in this start.
            upgrade.UnZipUpdate();


            if (upgrade.IsNextProgram())
            {
                // Overwriting the main program file is handed to the UsbJob with a two-minute
                // TimeSpan instead of running here.
                _usbJob.AddTask(() => upgrade.OverrideMainProgramFile(),
                    TimeSpan.FromMinutes(2));
            }

            var nextProgram = upgrade.GetNextProgram();
            // Restarts only when the next program is preferred and is not the executable already
            // running, so starting from the next program does not loop.
            if (upgrade.ShouldBeUseNext() && !string.IsNullOrWhiteSpace(nextProgram))
            {
                var currentProcess = Process.GetCurrentProcess().MainModule?.FileName;
                if (currentProcess != nextProgram)
                {
                    upgrade.RestartApplication(false);
                }
            }

            //启动扫描
            InitUsbScanAsync();
        }
        finally
        {
            Serilog.Log.Information("初始化Window_Loaded完成...");
        }
    }

    Task InitUsbScanAsync()
    {
        // Task.Run moves the scan off the UI thread.
        var task = Task.Run(async () => { await _viewModel.ScanDeviceAsync(); });
        task.ConfigureAwait(false);
        return task;
    }

    /// <summary>
    /// The HWND first exists here, so this is the earliest point to add the hook.
    /// RegisterWindowMessage returns the same id for the same string, and it is requested only
    /// once.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        if (queryCancelAutoPlay == 0)
            queryCancelAutoPlay = RegisterWindowMessage("QueryCancelAutoPlay");
        if (PresentationSource.FromVisual(this) is HwndSource hWndSource)
        {
            hWndSource.AddHook(WndProc);
        }
    }

    private nint WndProc(nint hwnd, int msg, IntPtr wParam, nint lParam, ref bool handled)
    {
        // Returning 1 to QueryCancelAutoPlay tells the shell to cancel AutoPlay while this window
        // is in the foreground.
        if (msg == queryCancelAutoPlay)
        {
            handled = true;
            return 1;
        }

        switch (msg)
        {
            case WM_DEVICECHANGE:
                // For WM_DEVICECHANGE, wParam carries the device event type.
                switch (wParam.ToInt32())
                {
                    case DBT_DEVICEARRIVAL:
                        // On arrival the file list is reloaded once the device scan has finished;
                        // a failed scan skips the reload.
                        _ = Task.Run(async () =>
                        {
                            await _viewModel.ScanDeviceAsync();
                            await _viewModel.LoadFilesAsync();
                        });
                        break;

                    case DBT_DEVICEREMOVECOMPLETE:
                        // The removal handler runs before the rescan, so the view model can react
                        // to the removed device first.
                        _ = Task.Run(async () =>
                        {
                            _viewModel.UsbRemoveEvent();
                            await _viewModel.ScanDeviceAsync().ConfigureAwait(false);
                        });
                        break;
                }

                break;
        }

        // Other messages are left unhandled, so WPF still processes them.
        return IntPtr.Zero;
    }

    private void btnStart_Click(object sender, RoutedEventArgs e)
    {
        if (!_initialized)
        {
            return;
        }
        
        var enable = _viewModel.ValidateDeviceStatus();
        if (enable)
        {
            // Only paused or stopped files are requeued. A file that LiteDbUtils reports as
            // uploaded, checked by cache path and device number, keeps its status and is only
            // logged.
            var status = new[] {StatusValueEnum.Pause, StatusValueEnum.Stop};
            var checkedFileInfoList = _viewModel.FileInfoList
                .Where(t => status.Contains(t.Status)).ToList();
            foreach (var file in checkedFileInfoList)
            {
                var uploadStatus = LiteDbUtils.IsUpload(file.CacheFilePath,
                    file.DeviceNo);
                if (!uploadStatus.UploadFile)
                {
                    // The click handler already runs on the UI thread, so Invoke runs
                    // synchronously.
                    this.Dispatcher.Invoke(() =>
                    {
                        file.StatusDesc = "待上传";
                        file.Status = StatusValueEnum.Wait;
                    });
                }
                else
                {
                    _logger.LogWarning("文件 {name} 已经上传", file.CacheFilePath);
                }
            }


            var task = _viewModel.WriteToUploadQueueAsync();
            task.ConfigureAwait(false);
            // The continuation runs whether or not the write succeeded. It replaces a missing or
            // cancelled token source so an earlier Pause or Cancel does not stop the new run, and
            // then enables uploading.
            task.ContinueWith(t =>
            {
                if (_viewModel.CancellationTokenSource == null ||
                    _viewModel.CancellationTokenSource.IsCancellationRequested)
                    _viewModel.CancellationTokenSource =
                        new CancellationTokenSource();
                _viewModel.SetEnableUpload(true);
            });
        }
    }

    /// <summary>
    /// Cancels the running upload first, then marks waiting, stopped and uploading files as Pause.
    /// The snapshot and each change go through the dispatcher because FileInfoList is bound to the
    /// UI.
    /// </summary>
    private void btnPause_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.CancellationTokenSource?.Cancel();
        var enable = _viewModel.ValidateDeviceStatus();
        if (enable)
        {
            _ = Task.Run(() =>
            {
                var status = new[]
                    {StatusValueEnum.Wait, StatusValueEnum.Stop, StatusValueEnum.Uploading};
                var checkedFileInfoList = this.Dispatcher.Invoke(() => _viewModel.FileInfoList
                    .Where(t => status.Contains(t.Status)).ToList());
                foreach (var file in checkedFileInfoList)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        file.Status = StatusValueEnum.Pause;
                    });
                }
            });
        }
    }

    /// <summary>
    /// Same pattern as Pause, but waiting, paused and uploading files become Stop. Start can
    /// requeue both Pause and Stop files later.
    /// </summary>
    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {

        _viewModel.CancellationTokenSource?.Cancel();

        var enable = _viewModel.ValidateDeviceStatus();
        if (enable)
        {
            _ = Task.Run(() =>
            {
                var status = new[]
                    {StatusValueEnum.Wait, StatusValueEnum.Pause, StatusValueEnum.Uploading};
                var checkedFileInfoList = this.Dispatcher.Invoke(() => _viewModel.FileInfoList
                    .Where(t => status.Contains(t.Status)).ToList());
                foreach (var file in checkedFileInfoList)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        file.Status = StatusValueEnum.Stop;
                    });
                }
            });
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _usbJob.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern uint RegisterWindowMessage(string lpString);

    /// <summary>
    /// With type filtering disabled, the toggle is undone so the checkbox keeps its old state. The
    /// reload is not awaited.
    /// </summary>
    private void DeviceFilter_OnChanged(object sender, RoutedEventArgs e)
    {
        if (!_initialized)
        {
            return;
        }
        
        if (_viewModel.EnableTypeFilter)
        {
            _viewModel.LoadFilesAsync();
        }
        else
        {
            if (sender is CheckBox box)
            {
                box.IsChecked = !box.IsChecked;
            }
        }
    }

    /// <summary>
    /// Restores the window from the tray icon. Setting Topmost to true and then false brings it to
    /// the front without leaving it always on top.
    /// </summary>
    private void NotifyIconContextContent_Click(object sender, RoutedEventArgs e)
    {
        if (!IsVisible)
        {
            Show();
        }

        if (!ShowInTaskbar)
        {
            ShowInTaskbar = true;
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        Topmost = true; // important
        Topmost = false; // important

        Focus();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Close runs OnClosing, which removes the hook, and OnClosed, which disposes the job,
        // before the application shuts down.
        Close();
        App.Current.Shutdown();
    }

    private void Refresh(object sender, RoutedEventArgs e)
    {
        _ = Task.Run(async () => { await _viewModel.ScanDeviceAsync(); });
    }

    private void Maximize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
        if (Topmost)
        {
            Topmost = false;
        }

        ShowInTaskbar = true;
    }

    /// <summary>
    /// Every activation makes the window visible, puts it in the taskbar and uses the same Topmost
    /// toggle to bring it forward.
    /// </summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (Visibility != Visibility.Visible)
        {
            Visibility = Visibility.Visible;
        }

        if (!ShowInTaskbar)
        {
            ShowInTaskbar = true;
        }

        if (!Topmost)
        {
            Topmost = true;
        }

        Topmost = false;
    }

    /// <summary>
    /// A new view is created on each click while OpenSettings flips, so a second click closes the
    /// panel.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (_initialized)
        {
            SettingsBorder.Child = new SettingsView();
            _viewModel.OpenSettings = !_viewModel.OpenSettings;
        }
    }

    private void SettingsNetWork_Click(object sender, RoutedEventArgs e)
    {
        if (_initialized)
        {
            SettingsBorder.Child = new NetworkSettingsView();
            _viewModel.OpenSettings = !_viewModel.OpenSettings;
        }
    }

    /// <summary>
    /// Walks up the visual tree and returns the nearest ancestor of type T, or null if none is
    /// found.
    /// </summary>
    private T GetAncestor<T>(Visual v) where T : DependencyObject
    {
        for (var p = VisualTreeHelper.GetParent(v); p != null;
             p = VisualTreeHelper.GetParent(p))
        {
            if (p is T)
                return (T) p;
        }

        return default;
    }

    /// <summary>
    /// Numbers rows from 1 by item position. A DataContext not found among the items gives index -1
    /// and shows "0". The text is set only when the TextBlock loads.
    /// </summary>
    private void TextBlock_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBlock textBlock)
        {
            var listBox = GetAncestor<ListBox>(textBlock);
            if (listBox == null)
                return;
            var index = listBox.Items.IndexOf(textBlock.DataContext);
            textBlock.Text = (index + 1).ToString();
        }
    }

    /// <summary>
    /// Close only hides the window and removes it from the taskbar. Exit_Click is the path that
    /// actually shuts down.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Hide();
        ShowInTaskbar = false;
    }

    private MyQueryCancelAutoPlay _autoplay;

    private void Window_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // DragMove throws unless the left button is down, so other mouse moves return early.
        if (Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            return;
        DragMove();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        MainWindow_Closing();
    }

    /// <summary>
    /// Detaches WndProc so device messages stop reaching the view model while the window closes.
    /// </summary>
    void MainWindow_Closing()
    {
        if (PresentationSource.FromVisual(this) is HwndSource hWndSource)
            hWndSource.RemoveHook(WndProc);
    }

    /// <summary>
    /// Click fires after IsChecked has toggled, so flipping it back undoes the click. The checkbox
    /// Content is the extension text that InitializeFilter matches against.
    /// </summary>
    private void Filter_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox)
        {
            if (!_initialized)
            {
                checkBox.IsChecked = !checkBox.IsChecked;
                return;
            }
            
            if (!_viewModel.EnableTypeFilter)
            {
                checkBox.IsChecked = !checkBox.IsChecked;
            }
            else
            {
                if (checkBox.IsChecked == true)
                {
                    Dispatcher.Invoke(() =>
                    {
                        // Adding only when absent keeps FilterFileTypes free of duplicates, which
                        // lets the single RemoveAt below clear an entry.
                        if (!_viewModel.FilterFileTypes.Contains(checkBox.Content.ToString()))
                            _viewModel.FilterFileTypes.Add(checkBox.Content.ToString());
                    });
                }
                else
                {
                    var index = _viewModel.FilterFileTypes.IndexOf(checkBox.Content.ToString());
                    if (index >= 0)
                        _viewModel.FilterFileTypes.RemoveAt(index);
                }

                _viewModel.LoadFilesAsync();
            }
        }
    }

    /// <summary>
    /// When checked, the list is replaced by a copy without uploaded files and the title count
    /// updated, for example 12 files with 5 uploaded shows 7. When unchecked, the full list is
    /// reloaded.
    /// </summary>
    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox box)
        {
            if (box.IsChecked == true)
            {
                _viewModel.FileInfoList = new ObservableCollection<DataGridItemDto>(_viewModel.FileInfoList
                    .Where(t => !t.IsUpload).ToList());
                _viewModel.FileListTitle =
                    $"文件列表({_viewModel.FileInfoList.Count})";
            }
            else
            {
                _ = Task.Run(async () => { await _viewModel.LoadFilesAsync(); });
            }
        }
    }

    private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox)
        {
            // An empty string is passed when no date is selected.
            _viewModel.Search(SearchDate.SelectedItem?.ToString() ?? "");
        }
    }

    private void TabControlChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is HandyControl.Controls.TabControl tabControl)
        {
            if (tabControl.SelectedItem != tabControl.SelectedValue)
            {
                // Index 1 is the tab that shows history, and the search runs on selecting it.
                if (tabControl.SelectedIndex == 1)
                {
                    _viewModel.Search(SearchDate.SelectedItem?.ToString() ?? "");
                }
            }
        }
    }

    private void Search_OnClick(object sender, RoutedEventArgs e)
    {
        _viewModel.Search(SearchDate.SelectedItem?.ToString() ?? "");
    }

    private void SearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Return)
        {
            // Enter searches by date and text only on the history tab while the search box has
            // focus.
            if (HistoryItem.IsSelected && SearchTextBox.IsFocused)
            {
                _viewModel.Search(
                    SearchDate.SelectedItem?.ToString() ?? "",
                    SearchTextBox.Text);
            }
        }
    }
}
