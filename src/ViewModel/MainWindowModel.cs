/*
 * Runs an offline badge upload tool. It polls serial ports to identify badges, set their clocks
 * and send them the mount command. It then copies matching audio files from the mounted drives
 * into a local cache, checking each copy with MD5, and uploads the cached files through the
 * configured provider. Initialize starts three loops that share state through concurrent
 * dictionaries: the serial scanner fills EnablePortNames and _disablePortNames, ScanDeviceAsync
 * and CheckDeviceAsync feed _driveInfoChannel, the drive loop copies files and feeds
 * _uploadChannel, and the upload loop drains it. Upload state for each file is kept in LiteDB
 * through LiteDbUtils, and UI-bound collections are changed on the dispatcher thread.
 */
using BirdMessenger;
using CommunityToolkit.Mvvm.ComponentModel;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Dto.LiteDbDtos;
using Evmevik.Application.UploadBadgeOffline.Extensions;
using Evmevik.Application.UploadBadgeOffline.Options;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Refit;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Evmevik.Application.UploadBadgeOffline.ViewModel
{
    public partial class MainWindowModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// A getter-only fixed text, so it never raises a change notification.
        /// </summary>
        public string ExplanationText { get => "识别到工牌插入后工具会自动读取工牌文件(界面上方会显示总进度条)\r\n读取过程中不可拔掉工牌,读取完成后工具会自动上传文件(读取完可以拔出工牌)"; }
        /// <summary>
        /// Built from DateTime.Today on every read, so the year follows the clock without being
        /// stored.
        /// </summary>
        public string CopyrightText => $"Copyright © {DateTime.Today.Year} 示例科创公司. All rights reserved.";

        /// <summary>
        /// Replacing the whole collection raises notifications for both FileInfoList and
        /// FileListTitle, because the title is derived from the count. Adding items to the existing
        /// collection raises neither, which is why code that adds rows also assigns FileListTitle
        /// afterwards.
        /// </summary>
        public ObservableCollection<DataGridItemDto> FileInfoList
        {
            get => _fileInfoList;
            set
            {
                _fileInfoList = value;
                this.OnPropertyChanged(nameof(FileInfoList));
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(FileListTitle)));
            }
        }
        /// <summary>
        /// The getter always derives the text from FileInfoList.Count, so three rows give the title
        /// with "(3)" and an empty list gives the bare title. The setter stores _fileListTitle, but
        /// the getter never reads it, so any assignment only makes bindings read the computed value
        /// again.
        /// </summary>
        public string FileListTitle { get => FileInfoList.Count > 0 ? $"文件列表({FileInfoList.Count})" : "文件列表"; set { _fileListTitle = value; OnPropertyChanged(nameof(FileListTitle)); } }

        public string ToolTitle { get; private set; }

        public string TitlePrefix => _commonSettingsOptions.TitlePrefix;

        /// <summary>
        /// The drive loop and the upload loop set this to false while a pass runs and back to true
        /// when the pass ends.
        /// </summary>
        [ObservableProperty]
        private bool _enableTypeFilter = true;
        /// <summary>
        /// Loaded from local config by ScanSerialPortAsync. Each scan pass takes a fresh snapshot
        /// and leaves these port names out before probing, so changes take effect on the next pass.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _excludeComs = new();



        /// <summary>
        /// This is the shared stop signal for the serial scan, drive and upload loops, and only
        /// Dispose cancels it.
        /// </summary>
        private readonly CancellationTokenSource _mainCancellationTokenSource = new();

        /// <summary>
        /// Gates the upload loop: while false, HandleUploadChannel breaks out of its device loop on
        /// every pass but leaves files queued. Initialize sets it from AutoUpload, and
        /// SetEnableUpload changes it later.
        /// </summary>
        private bool EnableUpload { get; set; } = false;
        /// <summary>
        /// Set from outside this class. When present, its token is passed to every upload and its
        /// cancellation stops the current upload pass. When null, uploads run with the default
        /// token.
        /// </summary>
        internal CancellationTokenSource CancellationTokenSource { get; set; }


        private ObservableCollection<DataGridItemDto> _fileInfoList = new();
        private readonly ILogger<MainWindowModel> _logger;
        private readonly IUploadService _uploadService;
        /// <summary>
        /// Its UsbBasePath is joined to each drive root to find the folder that
        /// LoadFileFromDriveAsync reads.
        /// </summary>
        internal readonly UsbOptions UsbOptions;

        /// <summary>
        /// Holds the master record for each device, keyed by DeviceNo. AddDeviceWithLock rebuilds
        /// DeviceList from its values, so a device is shown only after it has been merged here.
        /// </summary>
        private readonly ConcurrentDictionary<string, DriveInfoDto> _addedDevices = new();
        [ObservableProperty]
        private ObservableCollection<FileInfoLogModel> _historyLogs = new();

        [ObservableProperty]
        private ObservableCollection<string> _historySelectTypes = new() { "今天", "昨天", "最近3天" };

        [ObservableProperty]
        private string _searchDeviceNo;

        [ObservableProperty]
        private ObservableCollection<DriveInfoDto> _deviceList = new();
        [ObservableProperty]
        private double _progressBarValue;
        [ObservableProperty]
        private string _dirPath;
        [ObservableProperty]
        private string _serverUrl;
        [ObservableProperty]
        private bool _openSettings;
        /// <summary>
        /// Holds the state of each identified serial port. -1 means an ID reply has arrived and the
        /// mount command is being sent. 0 means every tracked port has a device with a valid
        /// number, so the clock should be set. 1 means the clock-set acknowledgement has arrived.
        /// Ports without an entry are still being probed.
        /// </summary>
        internal readonly ConcurrentDictionary<string, int> EnablePortNames = new();
        /// <summary>
        /// Holds ports that have been probed but not yet identified, each with its retry count and
        /// reply deadline. DataReceivedHandler removes the entry when an ID reply arrives.
        /// </summary>
        private readonly ConcurrentDictionary<string, SerialPortInfo> _disablePortNames = new();
        /// <summary>
        /// Static, so the LoadFilesAsync guard is shared by every instance of the model, not just
        /// this one.
        /// </summary>
        private static long _running = 0;
        private readonly IEnumerable<IUploadProvider> _uploadProviders;
        [ObservableProperty]
        private ObservableCollection<string> _filterFileTypes;
        /// <summary>
        /// The three Task fields are created cold in Initialize. Initialize finds them by
        /// reflection as private instance fields of type Task, so any added Task field in the
        /// Created state would be started the same way.
        /// </summary>
        private Task _scanFileTask;
        private Task _uploadTask;
        private Task _serialPortScanTask;
        private string _fileListTitle = "文件列表";

        [ObservableProperty]
        private CommonSettingsOptions _commonSettings;
        private readonly CommonSettingsOptions _commonSettingsOptions;

        /// <summary>
        /// A set of cache file paths waiting for upload. Keys are paths, so queueing the same file
        /// twice leaves one entry. The stored time is written on every add but is not read in this
        /// class.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _uploadChannel = new();
        /// <summary>
        /// Devices waiting for the drive loop, keyed by DeviceNo. HandleDeviceInfoAsync removes an
        /// entry only after its files have been read without an exception.
        /// </summary>
        private readonly ConcurrentDictionary<string, DriveInfoDto> _driveInfoChannel = new();

        /// <summary>
        /// Resolves every dependency from the AppStartup.App container, so the container must be
        /// built before this model is created. The default filter allows .mp3 and .wav, and the
        /// title joins the prefix with the version reported by UpgradeViewModel.
        /// </summary>
        public MainWindowModel()
        {
            _logger = AppStartup.App.GetRequiredService<ILogger<MainWindowModel>>();
            _uploadService = AppStartup.App.GetRequiredService<IUploadService>();
            UsbOptions = AppStartup.App.GetRequiredService<IOptions<UsbOptions>>().Value;
            _uploadProviders = AppStartup.App.GetServices<IUploadProvider>();
            _commonSettingsOptions = AppStartup.App.GetRequiredService<CommonSettingsOptions>();
            _filterFileTypes = new ObservableCollection<string>() { ".mp3", ".wav" };
            ToolTitle = $"{_commonSettingsOptions.TitlePrefix} V{AppStartup.App.GetRequiredService<UpgradeViewModel>().Version}";
            CommonSettings = _commonSettingsOptions;
        }

        /// <summary>
        /// Merges by DeviceNo: a new number inserts the given object, and an existing entry is
        /// changed in place only with the non-empty fields of the argument. IsChecked can be
        /// switched on here but never off. DeviceList is then rebuilt on the UI thread. A blank
        /// DeviceNo is ignored without any change.
        /// </summary>
        public void AddDeviceWithLock(DriveInfoDto driveInfoDto)
        {
            if (string.IsNullOrWhiteSpace(driveInfoDto.DeviceNo))
            {
                return;
            }

            _addedDevices.AddOrUpdate(driveInfoDto.DeviceNo, _ => driveInfoDto, (k, device) =>
            {
                if (!string.IsNullOrWhiteSpace(driveInfoDto.DeviceNo))
                {
                    device.DeviceNo = driveInfoDto.DeviceNo;
                }
                if (!string.IsNullOrWhiteSpace(driveInfoDto.Root))
                {
                    device.Root = driveInfoDto.Root;
                }
                if (driveInfoDto.IsChecked)
                {
                    device.IsChecked = true;
                }
                if (driveInfoDto.DriveInfo != null)
                {
                    device.DriveInfo = driveInfoDto.DriveInfo;
                }
                return device;
            });
            // Dispatcher.Invoke blocks until the UI thread has replaced DeviceList. It runs inline
            // when already on that thread, as it is when ScanDeviceAsync calls this inside
            // DispatcherInvoke.
            App.Current.Dispatcher.Invoke(() =>
            {
                DeviceList = new ObservableCollection<DriveInfoDto>(_addedDevices.Values);
            });
        }

        /// <summary>
        /// Opens the LiteDB file in shared mode for this call only and filters every fileInfos
        /// record in memory. The keyword is matched as a substring of DeviceNo or Filename, and the
        /// date option decides which CreatedAt days are kept. The matches replace HistoryLogs as a
        /// new collection.
        /// </summary>
        internal void Search(string dateType, string searchText = null)
        {
            using LiteDatabase db = new(
                  new ConnectionString(LiteDbUtils.DbPath) { Connection = ConnectionType.Shared });
            var fileInfosCollection =
                db.GetCollection<FileInfoModel>("fileInfos", BsonAutoId.ObjectId);
            var fileInfos = fileInfosCollection.FindAll();
            // A non-blank searchText wins, otherwise the bound SearchDeviceNo is used, and a blank
            // keyword skips the text filter.
            var keyword = string.IsNullOrWhiteSpace(searchText) ? SearchDeviceNo : searchText;
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                fileInfos = fileInfos.Where(t => t.DeviceNo.Contains(keyword) || t.Filename.Contains(keyword));
            }

            switch (dateType)
            {
                case "今天":
                    {
                        fileInfos = fileInfos.Where(t => t.CreatedAt.Date == DateTime.Today);
                        break;
                    }
                case "昨天":
                    {
                        fileInfos = fileInfos.Where(t => t.CreatedAt.Date == DateTime.Today.AddDays(-1));
                        break;
                    }
                // Keeps records created on or after the date three days back. On the 10th of a
                // month this keeps the 7th through the 10th, so four calendar days in all.
                case "最近3天":
                    {
                        fileInfos = fileInfos.Where(t => t.CreatedAt.Date >= DateTime.Today.AddDays(-3));
                        break;
                    }
                // Any unlisted dateType gets the same one-day filter as the second option.
                default:
                    {
                        fileInfos = fileInfos.Where(t => t.CreatedAt.Date == DateTime.Today.AddDays(-1));
                        break;
                    }
            }
            // ToList runs the LiteDB query here, while the database opened by the using
            // declaration is still open.
            var list = fileInfos.ToList();
            // IsUpload alone decides the row status: true maps to Completed and false to Fail.
            // UploadedAt comes from the record's UpdatedAt.
            HistoryLogs = new(list.Select(t => new FileInfoLogModel()
            {
                Filename = t.Filename,
                Size = FormatFileSize(t.Size.ToString()),
                DeviceNo = t.DeviceNo,
                FileCreatedAt = t.FileCreatedAt,
                CreatedAt = t.CreatedAt,
                UploadedAt = t.UpdatedAt,
                StatusDesc = t.IsUpload ? "上传成功" : "未上传",
                Status = t.IsUpload ? StatusValueEnum.Completed : StatusValueEnum.Fail

            }));
        }

        /// <summary>
        /// Takes the size as text, and a value that does not parse as a long comes back unchanged.
        /// The unit switches above 1000 of the smaller unit rather than 1024. For example,
        /// 1,500,000 bytes is 1464.84 KB, which is over 1000, so it shows as 1.43 MB, while
        /// 1,000,000 bytes stays at 976.56 KB.
        /// </summary>
        private static string FormatFileSize(string size)
        {
            if (!long.TryParse(size, out long fileSize))
                return size;
            double kilobytes = fileSize / 1024d;
            if (kilobytes > 1000 * 1024)
            {
                return $"{kilobytes / (1024 * 1024):#0.00} GB";
            }
            else if (kilobytes > 1000)
            {
                return $"{kilobytes / 1024:#0.00} MB";
            }
            else
            {
                return $"{kilobytes:#0.00} KB";
            }
        }

        /// <summary>
        /// Splits a reply on single spaces, trims each token and keeps only tokens whose first
        /// colon is not at the start. The key is the text before the first colon and the value is
        /// the rest. For example, "ID:A1 X:9\r\n" gives ID=A1 and X=9, because trimming drops the
        /// line ending. A repeated key makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<string, string> ParseDInfo(string info)
        {
            var dict = new Dictionary<string, string>();
            var splits = info.Split(' ').Select(t => t.Trim());
            foreach (var item in splits)
            {
                var index = item.IndexOf(':');
                if (index <= 0)
                {
                    continue;
                }
                dict.Add(item.Substring(0, index), item.Substring(index + 1));
            }
            return dict;
        }

        /// <summary>
        /// Runs on the SerialPort event thread. Bytes are read one at a time until a newline, a
        /// 5-second limit or the port's probe deadline, sleeping 100 ms whenever none are waiting.
        /// It then handles a clock acknowledgement or an ID reply. The finally block always closes
        /// the port and clears the deadline, so the next scan may probe again.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            if (sender is not SerialPort serialPort)
            {
                return;
            }
            // model is null for ports opened by OpenUsb or SetTimeAsync after identification, and
            // then only the newline and the 5-second limit end the read.
            _disablePortNames.TryGetValue(serialPort.PortName, out var model);

            if (serialPort.BytesToRead == 0)
            {
                return;
            }
            try
            {
                List<byte> received = new List<byte>();
                // This source is used only as a 5-second timer through IsCancellationRequested. No
                // token from it is passed anywhere.
                var cancellationTokenSource = new CancellationTokenSource(5000);
                while (true)
                {
                    if (serialPort.BytesToRead > 0)
                    {
                        var value = serialPort.ReadByte();
                        received.Add((byte)value);
                        if (value == 10)
                        {
                            break;
                        }
                    }
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        break;
                    }
                    // WaitTimeSeconds is the Unix-second deadline that GetDeviceInfoFromSerialPort
                    // sets to ten seconds after the probe.
                    if (model != null && model.WaitTimeSeconds < DateTime.Now.GetUnixTimeSeconds())
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }

                var info = Encoding.UTF8.GetString(received.ToArray());
                _logger.LogInformation("收到串口 {name} 信息:{data}", serialPort.PortName, info.Trim());
                // The acknowledgement moves the port to state 1 whatever its earlier value was,
                // which leaves it out of SetTimeAsync from then on.
                if (info.Trim() == "AT+STIME=OK")
                {
                    _logger.LogInformation("设置时间完成:{info}", info);
                    EnablePortNames.AddOrUpdate(serialPort.PortName, 1, (k, v) => 1);
                }

                var fields = ParseDInfo(info);
                // An ID field marks the port identified. TryAdd sets -1 only if the port is not
                // tracked yet, so a port already at 0 or 1 keeps its state. Removing the probe
                // entry stops further AT+DINFO retries.
                if (fields.TryGetValue("ID", out var deviceNo))
                {
                    EnablePortNames.TryAdd(serialPort.PortName, -1);
                    _disablePortNames.TryRemove(serialPort.PortName, out _);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "数据接收异常");
            }
            finally
            {
                // Closing here means a port is opened for one command and closed after one reply.
                // The next command needs a new open.
                serialPort.SafeClose();
                if (model != null)
                {
                    // Interlocked makes the reset visible to the scan thread, which reads this
                    // field to decide whether a probe is still pending.
                    Interlocked.Exchange(ref model.WaitTimeSeconds, 0);
                }
            }
        }


        /// <summary>
        /// Runs once a second until the main token is cancelled. Each pass drops ports that have
        /// left the system from EnablePortNames and probes untracked ports in parallel. While any
        /// tracked port is at state 0 or below, it also walks the tracked ports: state 0 triggers a
        /// clock set and any other state is sent the mount command. Exceptions are logged and the
        /// loop goes on.
        /// </summary>
        private async Task ScanSerialPortAsync()
        {
            var configExcludeComNames = LocalConfigUtils.GetExcludeCOMNames();
            Serilog.Log.Information("初始化排除扫描串口:{excludeComs}", string.Join(",", configExcludeComNames));

            ExcludeComs = new ObservableCollection<string>(configExcludeComNames);

            while (!_mainCancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    var excludeComs = ExcludeComs.ToArray();
                    // Except works on sets, so a port name reported twice is probed once.
                    var names = SerialPort.GetPortNames().Except(excludeComs).ToList();
                    var enablePorts = EnablePortNames.Keys.ToArray();
                    var removeNames = enablePorts.Except(names).ToArray();
                    foreach (var removeName in removeNames)
                    {
                        _logger.LogWarning("检测到串口{name}已移除", removeName);
                        RemoveSerialPort(removeName);
                    }
                    // This also includes ports still retrying in _disablePortNames, and
                    // GetDeviceInfoFromSerialPort applies their retry limit and wait window.
                    var newPorts = names.Where(name => !EnablePortNames.ContainsKey(name)).ToArray();
                    // Parallel.ForEach returns once every probe has written its command. The
                    // replies arrive later through DataReceivedHandler, so identification shows up
                    // on a later pass.
                    Parallel.ForEach(newPorts, GetDeviceInfoFromSerialPort);

                    if (EnablePortNames.Any(t => t.Value <= 0))
                    {
                        // This uses the snapshot taken before probing, so ports identified during
                        // this pass are handled on the next one.
                        foreach (var enablePort in enablePorts.Except(removeNames))
                        {
                            if (EnablePortNames[enablePort] == 0)
                            {
                                // SetTimeAsync covers every port below state 1, so with two ports
                                // at state 0 it runs twice in one pass.
                                await SetTimeAsync();
                                continue;
                            }
                            OpenUsb(enablePort);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("扫描串口异常：{msg}", ex.Message);
                }
                finally
                {
                    // Once the main token is cancelled, Task.Delay throws TaskCanceledException.
                    // Thrown from the finally block, it leaves the loop and ends the task.
                    await Task.Delay(1000, _mainCancellationTokenSource.Token);
                }
            }
        }


        /// <summary>
        /// Opens a fresh port bound to DataReceivedHandler and writes AT+MOUNT. If the number of
        /// DeviceList entries whose DeviceNo passes IsValidNumber equals the number of tracked
        /// ports, this port moves from -1 to 0. TryUpdate succeeds only from -1, so the next pass
        /// sets its clock. Errors are logged and the port is closed either way.
        /// </summary>
        private void OpenUsb(string name)
        {
            var serialPort = CreateSerialPort(name, DataReceivedHandler);
            try
            {
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }
                Serilog.Log.Information("串口:{name},打开U盘模式:{command}", name, $"AT+MOUNT");
                serialPort.WriteLine($"AT+MOUNT");
                // With two tracked ports and two valid devices listed, the port moves to 0. With
                // only one device listed, it stays at -1 and is sent AT+MOUNT again on the next
                // pass.
                if (EnablePortNames.Count > 0 && DeviceList.Count(t => LiteDbUtils.IsValidNumber(t.DeviceNo)) == EnablePortNames.Count)
                {
                    EnablePortNames.TryUpdate(name, 0, -1);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("尝试打开U盘模式时打开串口 {name} 失败：{msg}", name, ex);
            }
            finally
            {
                serialPort.SafeClose();
            }
        }

        /// <summary>
        /// Configures 115200 baud, 8 data bits, one stop bit, no parity and 10-second read and
        /// write timeouts, and attaches the handler if one is given. The returned port is not
        /// opened.
        /// </summary>
        internal static SerialPort CreateSerialPort(string name, SerialDataReceivedEventHandler serialDataReceivedEventHandler = default)
        {
            var serialPort = new SerialPort();
            serialPort.DataReceived += serialDataReceivedEventHandler;
            serialPort.PortName = name;
            serialPort.BaudRate = 115200;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Parity = Parity.None;
            serialPort.WriteTimeout = 10000;
            serialPort.ReadTimeout = 10000;
            return serialPort;
        }

        /// <summary>
        /// Only the EnablePortNames entry is dropped, so if the name shows up again the next scan
        /// treats it as untracked and probes it.
        /// </summary>
        private void RemoveSerialPort(string name)
        {
            if (EnablePortNames.TryGetValue(name, out var device))
            {
                EnablePortNames.TryRemove(name, out _);
            }
        }

        /// <summary>
        /// Sends one AT+DINFO probe per scan pass. The entry is created once per name and then
        /// reused, keeping its retry count and deadline. Attempts are made at counts 0 to 4, so a
        /// silent port gets five probes. At count 5 it is logged, closed and bumped to 6, and any
        /// count above 5 returns at once.
        /// </summary>
        private void GetDeviceInfoFromSerialPort(string name)
        {
            var model = _disablePortNames.GetOrAdd(name, t => new(0, CreateSerialPort(name, DataReceivedHandler)));
            if (model.RetryCount == 5)
            {
                _logger.LogInformation("{name} 重试次数达到上限，跳过", name);
                model.IncrementRetryCount();
                model.SerialPort.SafeClose();
                return;
            }
            if (model.RetryCount > 5)
            {
                return;
            }
            // A future deadline means an earlier probe is still within its 10-second window.
            // DataReceivedHandler sets the deadline back to 0 after handling a reply.
            if (model.WaitTimeSeconds > 0 && model.WaitTimeSeconds > DateTime.Now.GetUnixTimeSeconds())
            {
                _logger.LogInformation("串口 {name}正在等待数据", name);
                return;
            }
            try
            {
                // The deadline is set before the write, so a reply that fires the handler straight
                // away already sees it. A probe at Unix second 1000 sets 1010.
                Interlocked.Exchange(ref model.WaitTimeSeconds, DateTime.Now.Add(TimeSpan.FromSeconds(10)).GetUnixTimeSeconds());
                if (!model.SerialPort.IsOpen)
                {
                    _logger.LogInformation("打开串口 {name}", name);
                    model.SerialPort.Open();
                }
                model.SerialPort.WriteLine("AT+DINFO");
                _logger.LogInformation("发送:{data} 到 串口 {name}", "AT+DINFO", name);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("打开串口 {name} 失败：{msg}", name, ex);
            }
            finally
            {
                // The increment is in finally, so attempts where the open or write fails also
                // count toward the limit of five.
                model.IncrementRetryCount();
            }
        }

        /// <summary>
        /// Copies AutoUpload into EnableUpload. It creates each loop task once and starts every
        /// Task field still in the Created state, so a second call starts nothing new. Each task
        /// body starts its async loop without awaiting it, so the Task object finishes almost at
        /// once while the loop keeps running. LoadFilesAsync is then started without awaiting.
        /// </summary>
        internal void Initialize()
        {
            EnableUpload = _commonSettingsOptions.AutoUpload;
            if (_serialPortScanTask == null)
            {
                _serialPortScanTask = new(() =>
                {
                    ScanSerialPortAsync().ConfigureAwait(false);
                });
            }
            if (_uploadTask == null)
            {
                _uploadTask = new(() =>
                {
                    HandleUploadChannel().ConfigureAwait(false);
                });
            }
            if (_scanFileTask == null)
            {
                _scanFileTask = new(() =>
                {
                    HandleDeviceInfoAsync().ConfigureAwait(false);
                });
            }
            // Reflection picks up every private instance field whose type is Task or derives from
            // it.
            var tasks = GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(t => typeof(Task).IsAssignableFrom(t.FieldType));
            foreach (var item in tasks)
            {
                if (item.GetValue(this) is Task task)
                {
                    if (task.Status == TaskStatus.Created)
                    {
                        task.Start();
                    }
                }
            }

            LoadFilesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Sends "AT+STIME=yyyyMMddHHmmss" using network time to every port whose state is below 1.
        /// For example, 14:05:09 on a given day is sent as that day's digits followed by 140509.
        /// The reply is handled by DataReceivedHandler, which closes the port. Any failure closes
        /// the port and ends the pass quietly, and the next scan tries again.
        /// </summary>
        private async Task SetTimeAsync()
        {
            SerialPort sp = null;
            try
            {
                // Enumerating a ConcurrentDictionary does not throw when DataReceivedHandler
                // changes a port's state meanwhile. A change made during the loop may or may not
                // be seen in it.
                foreach (var port in EnablePortNames)
                {
                    if (port.Value >= 1)
                    {
                        continue;
                    }
                    sp = CreateSerialPort(port.Key, DataReceivedHandler);
                    if (!sp.IsOpen)
                    {
                        sp.Open();
                    }
                    // Network time is fetched again for each port, inside the loop.
                    var currentTime = await NtpTime.GetNetworkTimeAsync(_commonSettingsOptions.NtpServer);
                    string command = $"AT+STIME={currentTime.ToString("yyyyMMddHHmmss")}";
                    Serilog.Log.Information("设置时间:{command},{serialName}", command, sp.PortName);
                    sp.WriteLine(command);
                    Serilog.Log.Information("发送设置时间完成:{command},{serialName}", command, sp.PortName);
                }
            }
            catch (Exception)
            {
                sp?.SafeClose();
            }
        }


        /// <summary>
        /// Runs once a second until the main token is cancelled. Each pass works on a snapshot of
        /// the queued device numbers. Disabled devices stay queued untouched, and the others have
        /// their files read and are then removed from the queue. On failure the status is set, a
        /// remote log entry is written and the loop waits a second, and the device stays queued for
        /// a later pass.
        /// </summary>
        private async Task HandleDeviceInfoAsync()
        {
            Serilog.Log.Information("启动设备信息读取任务");
            while (!_mainCancellationTokenSource.Token.IsCancellationRequested)
            {
                EnableTypeFilter = false;
                var keys = _driveInfoChannel.Keys.ToArray();
                foreach (var key in keys)
                {
                    var item = _driveInfoChannel[key];
                    try
                    {
                        // A disabled device is skipped but not removed, and CheckDeviceAsync
                        // clears Disable when the server enables it.
                        if (item.Disable)
                        {
                            continue;
                        }
                        await LoadFileFromDriveAsync(item).ConfigureAwait(false);
                        _driveInfoChannel.TryRemove(key, out _);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error("读取失败！{ex},细节:{detail}", ex.Message, ex);
                        var driveInfo = item;
                        DispatcherInvoke(() =>
                        {
                            driveInfo.Status = "读取失败";
                        });
                        AppStartup.App.GetRequiredService<RemoteLogStore>().Writer.TryWrite(new ClientLogInput
                        {
                            DeviceNo = driveInfo.DeviceNo,
                            Message = $"读取失败！{ex}"
                        });

                        await Task.Run(async () =>
                        {
                            await Task.Delay(1000);
                            _driveInfoChannel.TryAdd(driveInfo.DeviceNo, driveInfo);
                        });
                    }
                }
                EnableTypeFilter = true;
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Looks only at the first device, in list order, whose status is non-blank and not the
        /// unknown-device text. It returns false when that status is the retry marker set by
        /// UploadAsync, the failure text set by HandleDeviceInfoAsync, the reading text set by
        /// LoadFileFromDriveAsync or the waiting text set by CheckDeviceAsync. Any other status, or
        /// no match at all, returns true.
        /// </summary>
        public bool ValidateDeviceStatus()
        {
            var status = DeviceList.Where(t => !string.IsNullOrWhiteSpace(t.Status) && t.Status != "未知设备")
                   .Select(t => t.Status).FirstOrDefault();
            switch (status)
            {
                case "待重试":
                    {
                        return false;
                    }
                case "读取失败":
                    {
                        return false;
                    }
                case "读取中":
                    {
                        return false;
                    }
                case "待读取":
                    {
                        return false;
                    }
            }
            return true;
        }

        internal void SetEnableUpload(bool enable)
        {
            EnableUpload = enable;
        }

        /// <summary>
        /// Works on the UI thread: it drops the device from _addedDevices and DeviceList, then
        /// assigns a filtered copy so bindings see a new collection. The device is not taken out of
        /// _driveInfoChannel, but LoadFileFromDriveAsync returns early for devices no longer
        /// listed.
        /// </summary>
        private void RemoveDevice(string deviceNo)
        {
            _logger.LogInformation("移除设备:{deviceNo}", deviceNo);
            DispatcherInvoke(() =>
            {
                _addedDevices.TryRemove(deviceNo, out _);
                var items = DeviceList.ToArray();
                var index = -1;
                for (int i = 0; i < items.Length; i++)
                {
                    var item = items[i];
                    if (item.DeviceNo == deviceNo)
                    {
                        index = i;
                        break;
                    }
                }
                if (index == -1)
                {
                    return;
                }
                DeviceList.RemoveAt(index);
                DeviceList = new ObservableCollection<DriveInfoDto>(DeviceList.Where(t => t.DeviceNo != deviceNo));
            });
        }

        /// <summary>
        /// Drops tracked ports that are no longer present, then starts ScanDeviceAsync without
        /// awaiting it.
        /// </summary>
        internal void UsbRemoveEvent()
        {
            var ports = SerialPort.GetPortNames();
            var enableNames = EnablePortNames.Keys.ToArray();
            foreach (var name in enableNames)
            {
                if (ports.Contains(name))
                {
                    continue;
                }
                EnablePortNames.TryRemove(name, out _);
            }
            ScanDeviceAsync().ConfigureAwait(false);
        }
        /// <summary>
        /// Matches DeviceList to the external disks from UsbUtils, using disk SerialNumber as
        /// DeviceNo. Listed devices whose serial is gone are removed, and clocks are set on ports
        /// at state 0 or below. Each listed disk gets a missing root filled in, is re-checked if
        /// unknown and is queued if enabled. A disk not yet listed is added with the identifying
        /// status, and every disk is then checked with the server.
        /// </summary>
        public async Task ScanDeviceAsync()
        {
            var externalDisks = UsbUtils.GetExternalDisks(true);
            _logger.LogInformation("扫描到u盘数{count}", externalDisks.Length);
            var removeDevices = DeviceList.Where(t => !externalDisks.Select(x => x.SerialNumber).Contains(t.DeviceNo)).ToList();
            var removeNos = removeDevices.Select(t => t.DeviceNo).ToArray();
            _logger.LogInformation("移除设备列表:{list}", string.Join(",", removeNos));
            foreach (var removeDevice in removeDevices)
            {
                RemoveDevice(removeDevice.DeviceNo);
            }
            await SetTimeAsync().ConfigureAwait(false);
            foreach (var disk in externalDisks)
            {
                var device = DeviceList.FirstOrDefault(t => t.DeviceNo == disk.SerialNumber);
                if (device != null)
                {
                    if (string.IsNullOrWhiteSpace(device.Root))
                    {
                        device.DriveInfo = new DriveInfo(disk.Name);
                        device.Root = disk.Name;
                    }

                    if (device.Status == "未知设备")
                    {
                        await CheckDeviceAsync(disk.SerialNumber);
                    }

                    if (!device.Disable)
                    {
                        _driveInfoChannel.TryAdd(device.DeviceNo, device);
                    }
                }
                try
                {

                    // The add runs inside the try, so an error for one disk, such as a DriveInfo
                    // that cannot be built from its name, is logged and the loop moves on to the
                    // next disk.
                    DispatcherInvoke(() =>
                    {
                        if (DeviceList.All(t => t.DeviceNo != disk.SerialNumber))
                        {
                            var deviceInfoDto = new DriveInfoDto()
                            {
                                DriveInfo = new DriveInfo(disk.Name),
                                Status = "识别中",
                                IsChecked = true,
                                Root = disk.Name,
                                DeviceNo = disk.SerialNumber
                            };
                            AddDeviceWithLock(deviceInfoDto);
                        }
                    });
                    await CheckDeviceAsync(disk.SerialNumber);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex.Message);
                }
            }
        }

        /// <summary>
        /// Asks the upload service whether the serial is enabled, with a 5-second timeout. A
        /// disabled serial marks a listed device unknown and disabled. An enabled one sets the
        /// waiting status, clears Disable and queues it for the drive loop. Errors from the service
        /// call reach the caller.
        /// </summary>
        private async Task CheckDeviceAsync(string serialNumber)
        {
            var res = await _uploadService.CheckDeviceAsync(serialNumber, new CancellationTokenSource(5000).Token);
            DispatcherInvoke(() =>
            {
                var device = DeviceList?.FirstOrDefault(d => d.DeviceNo == serialNumber);
                if (!res.Enable)
                {
                    if (device != null)
                    {
                        device.Status = "未知设备";
                        device.Disable = true;
                    }
                }
                else
                {
                    // An enabled serial with no listed device changes nothing, because there is no
                    // row to update or queue.
                    if (device == null) return;
                    device.Status = "待读取";
                    device.Disable = false;
                    _driveInfoChannel.TryAdd(device.DeviceNo, device);
                }
            });
        }

        /// <summary>
        /// Picks the fixed drive whose name sorts last. If it is missing or is C:, the cache is
        /// audios_cache under the current directory, otherwise tools_audios_cache at that drive's
        /// root. With fixed drives C:\ and D:\ this gives D:\tools_audios_cache. InitDirectory runs
        /// on every call, so each call also purges uploaded files.
        /// </summary>
        private static string GetCacheDir()
        {
            var lastFixedDrive = DriveInfo.GetDrives().Where(t => t.DriveType == DriveType.Fixed).OrderBy(t => t.Name)
                          .LastOrDefault();
            if (lastFixedDrive == null || lastFixedDrive.Name.TrimEnd('\\') == "C:")
            {
                string cachePath = Path.Combine(Environment.CurrentDirectory, "audios_cache");
                InitDirectory(cachePath);
                return cachePath;
            }
            else
            {
                string basepath = Path.Combine(lastFixedDrive.RootDirectory.FullName, "tools_audios_cache");
                InitDirectory(basepath);
                return basepath;
            }
        }

        /// <summary>
        /// Lists the matching files under UsbBasePath on the device's drive and sorts each by its
        /// LiteDB status. Files that are fully uploaded are deleted from the badge, files whose
        /// upload is done but whose log is not get the log sent again, and the rest are queued for
        /// caching. Queued files are then copied with progress, and each source is deleted after a
        /// verified copy. Finally the device is marked complete and the list is re-sorted.
        /// </summary>
        private async Task LoadFileFromDriveAsync(DriveInfoDto device)
        {
            // The awaited task is already complete, so the rest of the method runs on the calling
            // thread with no further yield.
            await Task.CompletedTask;
            // A device removed by RemoveDevice since it was queued is left without any reading.
            if (DeviceList.All(t => t.DeviceNo != device.DeviceNo))
            {
                return;
            }
            List<DataGridItemDto> waitCacheFiles = new();
            var cacheDir = GetCacheDir();
            if (!device.IsChecked) return;
            if (device.Disable) return;
            DispatcherInvoke(() =>
            {
                device.Status = "读取中";
            });
            if (string.IsNullOrWhiteSpace(device.DriveInfo?.Name)) return;
            var path = Path.Combine(device.DriveInfo.Name, UsbOptions.UsbBasePath);
            var types = FilterFileTypes.ToArray();
            var files = GetDirectoryAllFiles(path, types);
            foreach (var driveFile in files)
            {
                if (!File.Exists(driveFile))
                {
                    _logger.LogWarning("文件不存在：{path},跳过", driveFile);
                    continue;
                }
                var fileInfo = new FileInfo(driveFile);
                // The identity returned by LiteDbUtils.Add keys the file in both LiteDB and
                // FileInfoList, and its extension is what the type check below tests.
                var identity = LiteDbUtils.Add(driveFile, device.DeviceNo);
                var uploadStatus = LiteDbUtils.IsUpload(identity);
                // The log record is sent again without awaiting it, so the loop goes on while the
                // request runs.
                if (uploadStatus.UploadFile && !uploadStatus.UploadLog)
                {
                    //补传日志
                    _uploadService.CreateUploadFileAsync(device.DeviceNo, fileInfo, uploadStatus.FileUrl, true, default).ConfigureAwait(false);
                }
                var extension = Path.GetExtension(identity).ToLower();
                if (!types.Contains(extension))
                {
                    _logger.LogWarning("文件后缀名验证不通过：{ext},跳过", extension);
                    continue;
                }
                // With both the file and its log uploaded, the badge copy is deleted along with a
                // .opus file of the same base name in the same folder, so A.mp3 also removes
                // A.opus.
                if (uploadStatus.UploadFile && uploadStatus.UploadLog)
                {
                    if (!string.IsNullOrWhiteSpace(driveFile))
                    {
                        var uploadedFile = new FileInfo(driveFile);
                        if (uploadedFile.Exists)
                        {
                            uploadedFile.Delete();
                            _logger.LogInformation("删除已上传文件：{file}", driveFile);
                        }
                    }
                    FileInfo opusFile = new FileInfo(Path.Combine(fileInfo.Directory.FullName, Path.GetFileNameWithoutExtension(fileInfo.FullName)) + ".opus");
                    if (opusFile.Exists)
                    {
                        opusFile.Delete();
                        _logger.LogInformation("删除opus文件：{file}", opusFile.FullName);
                    }
                    continue;
                }

                // When only the file is uploaded, the row is shown as uploaded and points at the
                // cache copy if one still exists. It is not queued for caching.
                if (uploadStatus.UploadFile)
                {
                    if (FileInfoList.Any(t => t.FilenameIdentity == identity))
                    {
                        _logger.LogWarning("文件已上传：{fileNameIdentity},跳过", identity);
                        continue;
                    }
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        var tempCacheFilePath = Path.Combine(cacheDir, identity);
                        FileInfoList.Add(new()
                        {
                            FilenameIdentity = identity,
                            IsSelected = true,
                            CacheFilePath = File.Exists(tempCacheFilePath) ? tempCacheFilePath : string.Empty,
                            Extension = Path.GetExtension(identity).ToLower(),
                            Status = StatusValueEnum.Completed,
                            IsUpload = true,
                            ProgressVisible = false,
                            DeviceNo = device.DeviceNo,
                            Size = fileInfo.Length.ToString(),
                            DeviceFilePath = driveFile,
                            StatusDesc = "已上传"
                        });
                        FileListTitle = $"文件列表({FileInfoList.Count})";
                    });
                    continue;
                }

                var newFilename = LiteDbUtils.HandleFilename(device.DeviceNo, driveFile);
                var tempFilePath = Path.Combine(cacheDir, newFilename);
                var file = FileInfoList.FirstOrDefault(t => t.FilenameIdentity == identity);
                // A row that is already listed is queued again only when its cache file is
                // missing. If the cache file exists, nothing happens here.
                if (file != null)
                {
                    if (!File.Exists(tempFilePath))
                    {
                        DispatcherInvoke(() =>
                        {
                            file.StatusDesc = "待读取";
                        });
                        waitCacheFiles.Add(file);
                    }
                }
                else
                {
                    var dto = new DataGridItemDto
                    {
                        FilenameIdentity = identity,
                        IsSelected = true,
                        CacheFilePath = tempFilePath,
                        DeviceFilePath = driveFile,
                        Status = StatusValueEnum.Wait,
                        StatusDesc = "待读取",
                        IsUpload = false,
                        Extension = extension,
                        DeviceNo = device.DeviceNo,
                        Size = fileInfo.Length.ToString()
                    };
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        FileInfoList.Add(dto);
                        FileListTitle = $"文件列表({FileInfoList.Count})";
                    });
                    waitCacheFiles.Add(dto);
                }
            }

            // Progress runs across all queued files of this device and is measured against the sum
            // of their source sizes. For files of 30 MB and 70 MB, the bar shows 30 once the first
            // is done.
            if (waitCacheFiles.Count > 0)
            {
                ProgressBarValue = 0;
                IEnumerable<FileInfo> fileInfos = waitCacheFiles.Select(t => new FileInfo(t.DeviceFilePath));
                var totals = fileInfos.Sum(t => t.Length);
                long read = 0;
                foreach (var file in waitCacheFiles)
                {

                    // A file that is already cached counts its cache size as read and is queued
                    // for upload when auto-upload is on. The source on the badge is left alone.
                    if (File.Exists(file.CacheFilePath))
                    {
                        read += new FileInfo(file.CacheFilePath).Length;
                        var readValue = read;
                        DispatcherInvoke(() =>
                        {
                            ProgressBarValue = (double)(readValue) / totals * 100;
                        });
                        if (LiteDbUtils.IsAutoUpload())
                        {
                            _uploadChannel.TryAdd(file.CacheFilePath, DateTime.Now);
                        }
                        continue;
                    }
                    FileInfo fileInfo = new FileInfo(file.DeviceFilePath);
                    if (!fileInfo.Exists)
                    {
                        _logger.LogWarning("文件不存在：{path},跳过读取", file.DeviceFilePath);
                        continue;
                    }
                    // read is passed by reference, so CopyFile moves the shared total forward and
                    // the progress goes on smoothly into the next file.
                    var newPath = CopyFile(file, 0, fileInfo, totals, ref read);
                    // A non-empty path means the copy matched the source hash, so the badge file
                    // and its .opus sibling are deleted. An empty path means two mismatches in a
                    // row, and the source is kept.
                    if (!string.IsNullOrWhiteSpace(newPath))
                    {
                        DispatcherInvoke(() =>
                        {
                            file.StatusDesc = "已缓存";
                            // DeviceFilePath is cleared because the source is deleted right after
                            // this.
                            file.DeviceFilePath = string.Empty;
                        });
                        File.Delete(fileInfo.FullName);
                        FileInfo opusFile = new FileInfo(Path.Combine(fileInfo.Directory.FullName, Path.GetFileNameWithoutExtension(fileInfo.FullName)) + ".opus");
                        if (opusFile.Exists)
                        {
                            opusFile.Delete();
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(newPath) && LiteDbUtils.IsAutoUpload())
                    {
                        _uploadChannel.TryAdd(file.CacheFilePath, DateTime.Now);
                    }
                }
            }
            // Setting LoadFileComplete lets the upload loop handle this device's files. The status
            // is cleared unless the device is disabled, and the rows are re-sorted.
            DispatcherInvoke(() =>
            {
                device.LoadFileComplete = true;
                device.Status = device.Disable ? device.Status : string.Empty;
                if (!device.Disable)
                {
                    // Rows are sorted as strings by the part after the last underscore, so X_0002
                    // comes before X_0010, but X_9 comes after X_10.
                    FileInfoList = new ObservableCollection<DataGridItemDto>(FileInfoList.OrderBy(t =>
                                            Path.GetFileNameWithoutExtension(t.FilenameIdentity).Split('_').Last()));
                }
            });
            _logger.LogInformation("检测到u盘：{path} 的文件数：{count}，搜索符：{pattern}", device.Root, files.Length, string.Join(",", types));
        }

        /// <summary>
        /// Copies the source into a .temp file next to the cache path in 2 MiB chunks and feeds
        /// each chunk to an MD5 hash. The .temp is then moved to the cache path and the hash
        /// compared with the cache file's own hash. On the first mismatch the cache file is deleted
        /// and one fresh copy is made. It returns the cache path on success and an empty string
        /// after a second mismatch.
        /// </summary>
        private string CopyFile(DataGridItemDto file, int retryCount, FileInfo fileInfo, long totals, ref long read)
        {
            // Partial data lives under the .temp name, so only a finished copy ever carries the
            // cache name. GetDirectoryAllFiles also skips .temp files, because that extension is
            // not among the filter types.
            FileInfo cachedFile = new FileInfo(file.CacheFilePath + ".temp");

            long cachedLength = 0;

            FileMode fileMode = FileMode.Create;
            long thisFileReadValue = 0;
            // outBuff is the output buffer that TransformBlock requires.
            byte[] buffer = new byte[2 * 1024 * 1024];
            byte[] outBuff = new byte[2 * 1024 * 1024];
            System.Security.Cryptography.MD5 md5Calc = null;

            try
            {
                if (cachedFile.Exists)
                {
                    var tempMd5 = Md5Utils.GetHashCodeFromFile(cachedFile.FullName);
                    var sourcePrefixMd5 = Md5Utils.GetMd5FromFile(fileInfo.FullName, cachedFile.Length, out md5Calc);
                    // A matching prefix resumes the copy. With a 10 MB source and a 4 MB .temp
                    // left from an interrupted run, copying restarts at 4 MB, those 4 MB are
                    // credited to progress, and the hash object returned by GetMd5FromFile is kept
                    // and fed the rest.
                    if (tempMd5 == sourcePrefixMd5)
                    {
                        cachedLength = cachedFile.Length;
                        read += cachedLength;
                        thisFileReadValue = cachedLength;
                        fileMode = FileMode.Append;
                    }
                    else
                    {
                        // On a mismatch a new hash object is created below and FileMode.Create
                        // truncates the .temp, so copying starts from offset 0.
                        md5Calc.Dispose();
                        md5Calc = null;
                    }
                }
                var totalLength = fileInfo.Length;

                if (md5Calc == null) md5Calc = System.Security.Cryptography.MD5.Create();

                using (FileStream fileStream = new FileStream(cachedFile.FullName, fileMode, FileAccess.Write))
                {
                    using (FileStream sourceStream = fileInfo.OpenRead())
                    {
                        sourceStream.Seek(cachedLength, SeekOrigin.Begin);
                        int length = sourceStream.Read(buffer, 0, buffer.Length);
                        while (length > 0)
                        {
                            fileStream.Write(buffer, 0, length);
                            // Flushing each chunk moves it out of the stream buffer, so an
                            // interrupted copy leaves the written prefix in the .temp file for the
                            // resume check above.
                            fileStream.Flush();
                            md5Calc.TransformBlock(buffer, 0, length, outBuff, 0);
                            read += length;
                            thisFileReadValue += length;
                            length = sourceStream.Read(buffer, 0, buffer.Length);
                            var readValue = read;
                            DispatcherInvoke(() =>
                            {
                                var row = FileInfoList.FirstOrDefault(t => t.CacheFilePath == file.CacheFilePath);
                                if (row != null)
                                {
                                    row.StatusDesc = "缓存中";
                                    ProgressBarValue = (double)(readValue) / totals * 100;
                                    // Row progress uses this file's own length, so 4 MB of a 10 MB
                                    // source shows 40. The overall bar uses the shared total.
                                    row.Progress = (double)(thisFileReadValue) / totalLength * 100;
                                }
                            });
                        }
                        // A zero-length final block completes the hash so that Hash can be read.
                        md5Calc.TransformFinalBlock(buffer, 0, 0);
                    }
                }
                // File.Move throws if the target already exists. The caller only copies when the
                // cache file is absent, and a retry begins after the cache file has been deleted.
                File.Move(cachedFile.FullName, file.CacheFilePath);
                DispatcherInvoke(() =>
                {
                    file.StatusDesc = "校验中";
                });
                var sourceHash = Md5Utils.ToHexString(md5Calc.Hash);
                var cacheHash = Md5Utils.GetHashCodeFromFile(file.CacheFilePath);
                if (sourceHash != cacheHash)
                {
                    _logger.LogWarning("文件hash不一致，文件名：{filename},old:{old},new:{new}", fileInfo.Name, sourceHash, cacheHash);
                    File.Delete(file.CacheFilePath);
                    // retryCount starts at 0, so a file gets exactly one retry. Because the .temp
                    // was moved away, the retry copies from the start.
                    if (retryCount < 1)
                    {
                        // The failed attempt had credited the full source length to read, through
                        // the resumed bytes plus the copied bytes, so that amount is taken back
                        // before copying again.
                        read -= fileInfo.Length;
                        retryCount++;
                        return CopyFile(file, retryCount, fileInfo, totals, ref read);
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                DispatcherInvoke(() =>
                {
                    file.FileMd5 = cacheHash;
                    file.StatusDesc = "已缓存";
                });
                return file.CacheFilePath;
            }
            finally
            {
                // The hash object is disposed on every exit, including the return after a retry.
                md5Calc?.Dispose();
            }
        }



        /// <summary>
        /// Only one run at a time is allowed across all instances, and a caller that finds a run in
        /// progress gets failCallback instead. The run queues checked, enabled devices for the
        /// drive loop. It then lists cache files whose upload is not done, registering unknown ones
        /// in LiteDB, and adds them to FileInfoList, queueing them for upload when auto-upload is
        /// on. Nothing in it is awaited, so it runs on the calling thread.
        /// </summary>
        public async Task LoadFilesAsync(Action failCallback = null)
        {
            if (Interlocked.Read(ref _running) != 0)
            {
                failCallback?.Invoke();
                await Task.CompletedTask;
                return;
            }
            var claimed = false;
            try
            {
                // Exchange makes the claim atomic, so a second caller racing past the read above
                // still cannot enter, and only the caller that claimed the flag clears it.
                claimed = Interlocked.Exchange(ref _running, 1) == 0;
                if (claimed)
                {
                    var types = FilterFileTypes.ToArray();
                    var deviceCopy = DeviceList.ToArray();
                    foreach (var device in deviceCopy)
                    {

                        if (!device.IsChecked)
                        {
                            continue;
                        }

                        if (device.Disable)
                        {
                            continue;
                        }

                        // Queueing here hands the device to HandleDeviceInfoAsync, which reads its
                        // drive on a later pass.
                        _driveInfoChannel.TryAdd(device.DeviceNo, device);
                        DispatcherInvoke(() =>
                        {
                            device.Status = device.Disable ? device.Status : string.Empty;
                            device.LoadFileComplete = true;
                        });
                    }


                    var cacheDir = GetCacheDir();
                    var files = GetDirectoryAllFiles(cacheDir, types);
                    foreach (var cacheFile in files)
                    {
                        var fileName = Path.GetFileName(cacheFile);
                        if (!File.Exists(cacheFile))
                        {
                            continue;
                        }
                        var status = LiteDbUtils.IsUpload(cacheFile);
                        if (status.UploadFile)
                        {
                            continue;
                        }
                        // The part before the first underscore is taken as the device number, so a
                        // cache file named A1_0003.mp3 gives A1.
                        var arr = Path.GetFileNameWithoutExtension(fileName).Split('_');
                        if (string.IsNullOrWhiteSpace(status.FileName))
                        {
                            LiteDbUtils.Add(cacheFile, arr.First());
                        }

                        DispatcherInvoke(() =>
                        {
                            // Rows already listed by name are not added twice, and such files are
                            // not queued for upload here.
                            if (FileInfoList.Any(t => t.FilenameIdentity == fileName)) return;
                            var info = new DataGridItemDto
                            {
                                FilenameIdentity = fileName,
                                IsSelected = true,
                                CacheFilePath = cacheFile,
                                Extension = Path.GetExtension(fileName).ToLower(),
                                Status = StatusValueEnum.Wait,
                                StatusDesc = "已缓存",
                                IsUpload = false,
                                ProgressVisible = false,
                                DeviceNo = arr.First(),
                                Size = new FileInfo(cacheFile).Length.ToString(),
                                DeviceFilePath = status.FileName
                            };
                            FileInfoList.Add(info);

                            if (LiteDbUtils.IsAutoUpload())
                            {
                                _uploadChannel.TryAdd(info.CacheFilePath, DateTime.Now);
                            }
                        });

                    }

                    // Keeps only rows whose stored extension is among the filter types.
                    // Path.GetExtension(".mp3") returns ".mp3" itself, so a stored ".MP3" matches
                    // after lowercasing.
                    FileInfoList = new ObservableCollection<DataGridItemDto>(FileInfoList.Where(t => types.Contains(Path.GetExtension(t.Extension.ToLower()))).ToList());
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
            finally
            {
                // Only the caller that set the flag clears it, so a caller that lost the race
                // cannot reset a run in progress.
                if (claimed) Interlocked.Exchange(ref _running, 0);
            }
        }

        /// <summary>
        /// Refreshes the settings, then makes up to five attempts with throwEx set, so failures
        /// come back as exceptions. It waits 1, 2, 3 and 4 seconds between attempts and rethrows
        /// the fifth failure. A normal return from UploadAsync ends the loop, including its early
        /// returns for a missing row or cache file. A cancelled token also ends the wait by
        /// throwing.
        /// </summary>
        internal async Task RetryUploadAsync(DataGridItemDto dataGridItemDto, CancellationToken cancellationToken)
        {
            _commonSettingsOptions.RefreshConfig(0);
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    await UploadAsync(dataGridItemDto, true, cancellationToken);
                    break;
                }
                catch (Exception)
                {
                    if (i < 4)
                    {
                        await Task.Delay(1000 + i * 1000, cancellationToken);
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the LiteDB status by path and device, and needs both the list row and the cache
        /// file. A file not yet uploaded goes through the provider chosen by UploadType, and its
        /// URL is recorded in LiteDB. The FTP path ends there, while other providers also create a
        /// log record, and the cache file may be deleted after that succeeds. A file already
        /// uploaded only gets a missing log record sent.
        /// </summary>
        private async Task UploadAsync(DataGridItemDto dataGridItemDto
            , bool throwEx = false, CancellationToken cancellationToken = default)
        {
            var status = LiteDbUtils.IsUpload(dataGridItemDto.CacheFilePath, dataGridItemDto.DeviceNo);
            var cancel = false;
            try
            {
                var file = FileInfoList.FirstOrDefault(t => t.CacheFilePath == dataGridItemDto.CacheFilePath);
                if (file == null)
                {
                    _logger.LogWarning("文件在列表不存在:" + dataGridItemDto.CacheFilePath);
                    return;
                }
                FileInfo fileInfo = new FileInfo(dataGridItemDto.CacheFilePath);
                if (!fileInfo.Exists)
                {
                    return;
                }
                if (!status.UploadFile)
                {
                    _logger?.LogInformation("正在上传文件{file}", file.CacheFilePath);
                    DispatcherInvoke(() =>
                    {
                        file.ProgressVisible = true;
                        file.Status = StatusValueEnum.Uploading;
                        file.StatusDesc = "上传中";
                        file.Progress = 0;
                    });

                    // An unknown UploadType name makes Enum.Parse throw, and a missing provider
                    // makes First throw. Both land in the general catch below and are handled as
                    // upload failures.
                    var uploadType = Enum.Parse<UploadTypeEnum>(_commonSettingsOptions.UploadType);
                    var uploadProvider = _uploadProviders.First(t => t.UploadType == uploadType);
                    var fileUrl = await uploadProvider.UploadAsync(file, cancellationToken);
                    // A cancellation seen after the provider returns skips the LiteDB update, so
                    // the file stays not uploaded and queued.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    if (!string.IsNullOrWhiteSpace(fileUrl))
                    {
                        LiteDbUtils.SetUploadCompleted(dataGridItemDto.CacheFilePath, fileUrl);
                        _logger?.LogInformation("文件 {file} 上传成功，{url}", dataGridItemDto.CacheFilePath, fileUrl);
                        DispatcherInvoke(() =>
                        {
                            file.Status = StatusValueEnum.Completed;
                            file.IsUpload = true;
                            file.StatusDesc = "已上传";
                            file.Progress = 100;
                            file.UploadProgress = 100;
                        });
                        // FTP uploads end once the LiteDB record is marked, with no log record
                        // created, and the cache file is deleted only when UploadDelete is on.
                        if (uploadType == UploadTypeEnum.ftp)
                        {
                            //ftp直接完成任务
                            if (_commonSettingsOptions.UploadDelete && File.Exists(dataGridItemDto.CacheFilePath))
                            {
                                _logger?.LogInformation("开始自动删除文件: {file}", dataGridItemDto.CacheFilePath);
                                File.Delete(dataGridItemDto.CacheFilePath);
                                _logger?.LogInformation("自动删除文件完成: {file}", dataGridItemDto.CacheFilePath);
                            }
                            return;
                        }
                        // The cache file is deleted only when the log record reports success and
                        // UploadDelete is on. Otherwise it stays for the next pass.
                        var logUploaded = await _uploadService.CreateUploadFileAsync(file.DeviceNo, fileInfo, fileUrl, true, cancellationToken);
                        if (logUploaded && _commonSettingsOptions.UploadDelete && File.Exists(dataGridItemDto.CacheFilePath))
                        {
                            _logger?.LogInformation("开始自动删除文件: {file}", dataGridItemDto.CacheFilePath);
                            File.Delete(dataGridItemDto.CacheFilePath);
                            _logger?.LogInformation("自动删除文件完成: {file}", dataGridItemDto.CacheFilePath);
                        }
                    }
                    else
                    {
                        DispatcherInvoke(() =>
                        {
                            file.Status = StatusValueEnum.Fail;
                            file.IsUpload = false;
                        });
                        // throwEx separates the two callers. The upload loop reports the failure
                        // and marks the row for retry, while RetryUploadAsync gets an exception so
                        // it can try again.
                        if (!throwEx)
                        {
                            AppStartup.App.GetRequiredService<RemoteLogStore>().Writer.TryWrite(new ClientLogInput
                            {
                                DeviceNo = dataGridItemDto.DeviceNo,
                                Message = $"fileUrl 为空！{file.CacheFilePath}"
                            });
                            DispatcherInvoke(() =>
                            {
                                dataGridItemDto.StatusDesc = "待重试";
                            });
                        }
                        else
                        {
                            throw new InvalidOperationException($"fileUrl 为空！{file.CacheFilePath}");
                        }
                    }
                    return;
                }

                // The file itself is already uploaded, so the row is shown complete, and the only
                // step left is the log record if it is missing.
                DispatcherInvoke(() =>
                {
                    file.StatusDesc = "已上传";
                    file.Progress = 100;
                    file.Status = StatusValueEnum.Completed;
                    file.IsUpload = true;
                });
                if (status.UploadLog) return;
                var logUploaded1 = await _uploadService.CreateUploadFileAsync(file.DeviceNo, fileInfo, status.FileUrl, true, cancellationToken);
                if (logUploaded1 && _commonSettingsOptions.UploadDelete && File.Exists(dataGridItemDto.CacheFilePath))
                {
                    _logger?.LogInformation("开始自动删除文件: {file}", dataGridItemDto.CacheFilePath);
                    File.Delete(dataGridItemDto.CacheFilePath);
                    _logger?.LogInformation("自动删除文件完成: {file}", dataGridItemDto.CacheFilePath);
                }
            }
            catch (TaskCanceledException ex)
            {
                _logger?.LogWarning("已取消上传任务:" + ex.Message);
                cancel = true;
            }
            catch (Exception ex)
            {
                _logger?.LogError($"上传异常:{ex}");
                cancel = true;
                // Every other failure is first recorded through the upload service as an error log
                // for this cache file, using the same token.
                await _uploadService.CreateUploadFileLogAsync(dataGridItemDto.DeviceNo, new FileInfo(dataGridItemDto.CacheFilePath), dataGridItemDto.CacheFilePath, "Error", ex.Message, cancellationToken);
                // An exception message containing "(404)" clears the renewal URL stored for this
                // path through LiteDbUtils.
                if (ex.Message.Contains("(404)"))
                {
                    LiteDbUtils.SetRenewalUrl(dataGridItemDto.CacheFilePath, string.Empty);
                }
                if (!throwEx)
                {
                    AppStartup.App.GetRequiredService<RemoteLogStore>().Writer.TryWrite(new ClientLogInput
                    {
                        DeviceNo = dataGridItemDto.DeviceNo,
                        Message = $"上传失败！{ex}"
                    });
                    DispatcherInvoke(() =>
                    {
                        dataGridItemDto.StatusDesc = "待重试";
                    });

                }
                if (throwEx)
                {
                    throw;
                }
            }
            finally
            {
                // cancel is set by both catch blocks, so the path leaves the upload queue only
                // when no exception was caught and the row reports IsUpload. Failed files are
                // tried again on the next pass of the upload loop.
                if (!cancel && dataGridItemDto.IsUpload)
                {
                    _uploadChannel.TryRemove(dataGridItemDto.CacheFilePath, out _);
                }
            }
        }


        /// <summary>
        /// Runs once a second until the main token is cancelled. Each pass groups queued paths by
        /// the device prefix before the first underscore and refreshes the settings. It then
        /// uploads each device's files one at a time, in name-suffix order. A pass stops early on
        /// external cancellation or when uploads are disabled, and devices whose files are still
        /// being read are skipped.
        /// </summary>
        private async Task HandleUploadChannel()
        {
            Serilog.Log.Information("启动异步文件上传任务");
            
            while (!_mainCancellationTokenSource.IsCancellationRequested)
            {
               
                if (_uploadChannel.Keys.Count > 0)
                {
                    EnableTypeFilter = false;
                    var group = _uploadChannel.Keys.GroupBy(t => Path.GetFileNameWithoutExtension(t).Split('_').First()).ToList();
                    // The settings in force are read on each pass, so upload type and
                    // delete-after-upload changes made in the settings apply without a restart.
                    _commonSettingsOptions.RefreshConfig(0);
                    foreach (var deviceFiles in group)
                    {
                        if (CancellationTokenSource?.IsCancellationRequested == true)
                        {
                            break;
                        }

                        if (!EnableUpload)
                        {
                            break;
                        }
                        var device = DeviceList.FirstOrDefault(t => t.DeviceNo == deviceFiles.Key);
                        // Only a listed device still reading is skipped. Files whose device is no
                        // longer in DeviceList, such as cache files from an unplugged badge, still
                        // upload.
                        if (device is { LoadFileComplete: false })
                        {
                            _logger.LogDebug("当前设备文件正在读取中{0}...暂时跳过",device.DeviceNo);
                            continue;
                        }
                        var paths = deviceFiles.OrderBy(t => Path.GetFileNameWithoutExtension(t).Split('_').Last());
                        foreach (var path in paths)
                        {
                            var item = FileInfoList.FirstOrDefault(t => t.CacheFilePath == path);
                            if (item == null)
                            {
                                continue;
                            }
                            // Files with both the upload and the log done are skipped here, and no
                            // upload is attempted for them.
                            var status = LiteDbUtils.IsUpload(item.CacheFilePath, item.DeviceNo);
                            if (status.UploadFile && status.UploadLog)
                            {
                                continue;
                            }
                            await UploadAsync(item, false, CancellationTokenSource?.Token ?? default).ConfigureAwait(false);
                        }
                    }
                    EnableTypeFilter = true;
                }
                await Task.Delay(1000, _mainCancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Queues a path from outside, and a path that is already queued is left as it is.
        /// </summary>
        internal void UploadChannelWriterWrite(string cacheFilePath)
        {
            _uploadChannel.TryAdd(cacheFilePath, DateTime.Now);
        }

        /// <summary>
        /// Registers each listed row's cache path in LiteDB through Add and queues it unless the
        /// file is already uploaded. The work is synchronous and a completed task is returned.
        /// </summary>
        public Task WriteToUploadQueueAsync()
        {
            var fileList = FileInfoList.ToArray();
            foreach (var file in fileList)
            {
                var identity = LiteDbUtils.Add(file.CacheFilePath, file.DeviceNo);
                var fileStatus = LiteDbUtils.IsUpload(identity);
                if (fileStatus.UploadFile)
                {
                    continue;
                }
                _uploadChannel.TryAdd(file.CacheFilePath, DateTime.Now);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// On the UI thread the action runs inline. From any other thread, the caller blocks until
        /// the dispatcher has run it, so the background loops wait on each UI update.
        /// </summary>
        private static void DispatcherInvoke(Action action)
        {
            if (App.Current.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                App.Current.Dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// Looks at the top level only and matches the lowercased extension against filterTypes,
        /// which must be lowercase with a dot, so A_2.MP3 passes ".mp3". Empty files are dropped,
        /// and the rest are sorted as strings by the part after the last underscore. A missing
        /// directory gives an empty array.
        /// </summary>
        internal static string[] GetDirectoryAllFiles(string path, params string[] filterTypes)
        {
            if (!Directory.Exists(path))
            {
                return Array.Empty<string>();
            }
            var files = Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly);
            var fileTypes = files.Where(x => filterTypes.Contains(Path.GetExtension(x).ToLower()));
            files = fileTypes.Select(t => new FileInfo(t)).Where(t => t.Exists && t.Length > 0)
                .OrderBy(t => Path.GetFileNameWithoutExtension(t.Name).Split('_').Last()).Select(t => t.FullName).ToArray();
            Serilog.Log.Information("加载目录文件：{path},文件数：{count}", path, files.Length);
            return files;
        }

        /// <summary>
        /// Creates the directory as hidden when it does not exist and sets its attributes. It then
        /// deletes every top-level file whose LiteDB status says it is uploaded, first resetting
        /// the file's attributes to Normal so hidden or read-only files can also be deleted.
        /// </summary>
        private static void InitDirectory(string basePath)
        {
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
                File.SetAttributes(basePath, File.GetAttributes(basePath) | FileAttributes.Hidden);
            }
            var dir = new DirectoryInfo(basePath)
            {
                Attributes = FileAttributes.Hidden | FileAttributes.Directory | FileAttributes.Normal
            };
            var files = dir.GetFiles("*.*", SearchOption.TopDirectoryOnly);
            foreach (var file in files)
            {
                var status = LiteDbUtils.IsUpload(file.FullName);
                if (status.UploadFile)
                {
                    File.SetAttributes(file.FullName, FileAttributes.Normal);
                    File.Delete(file.FullName);
                }
            }
        }

        /// <summary>
        /// Cancelling the main token stops the three loops at their next check or delay. Any
        /// exception from the disposal calls that follow is swallowed.
        /// </summary>
        public void Dispose()
        {
            _mainCancellationTokenSource.Cancel();
            try
            {
                _uploadTask?.Dispose();
                _scanFileTask?.Dispose();
                CancellationTokenSource?.Dispose();
            }
            catch { }
        }
    }



}
