/*
 * Drives a settings page for badge uploads, where the user edits a shared options object from the
 * service container, which is also the page's DataContext. The page picks the HTTP, OSS or FTP
 * upload mode, shows only the form fields for that mode, and writes the choices to LiteDb storage
 * when the user returns. It also keeps a one-second clock, and edits the list of serial ports to
 * leave out. It checks for updates and restarts the app, and sends network time to every enabled
 * badge port. Most handlers go through `ChangeFormItem` to reset field visibility after the mode
 * or OSS type changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Extensions;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using HandyControl.Controls;
using Serilog;
using MessageBox = HandyControl.Controls.MessageBox;

namespace Evmevik.Application.UploadBadgeOffline.Views;

/// <summary>
/// SettingsView.xaml 的交互逻辑
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Shared options object from the service container; both the bindings and `SaveConfig` read
    /// and write this one instance.
    /// </summary>
    private readonly CommonSettingsOptions? _commonSettingsOptions;
    /// <summary>
    /// Timer that drives the clock text; it is started in `Initialize` and its ticks arrive off the
    /// UI thread.
    /// </summary>
    private readonly Timer _timer;
    
    /// <summary>
    /// Builds the page in a fixed order: named controls exist only after `InitializeComponent`, the
    /// options must be loaded before they become the DataContext, and `Initialize` runs last
    /// because it reads those options and starts the timer.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
        _timer = new Timer();
        _timer.Elapsed += Timer_Elapsed;
        _timer.Interval = 1000; // 1秒更新一次
        _commonSettingsOptions = AppStartup.App.GetRequiredService<CommonSettingsOptions>();

        _commonSettingsOptions.RefreshConfig(5000);
        DataContext = _commonSettingsOptions;
        // The two password boxes are filled from the options in code rather than through the
        // DataContext, and `SaveConfig` copies them back the same way.
        FtpPass.Password = _commonSettingsOptions.FtpConfig.FtpPass;
        AccessKeySecret.Password = _commonSettingsOptions.OssConfig.AccessKeySecret;
        // 初始化
        Initialize();
    }

    /// <summary>
    /// System.Timers raises Elapsed on a pool thread, so the TextBlock is only touched through the
    /// Dispatcher.
    /// </summary>
    private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        // 更新时钟显示当前时间
        this.Dispatcher.Invoke(new Action(() =>
        {
            TimeTextDisplay.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }));
    }
    /// <summary>
    ///  初始化
    /// </summary>
    private void Initialize()
    {
        // 当前上传方式
        var uploadType = Enum.Parse<UploadTypeEnum>(_commonSettingsOptions.UploadType);
        // Exactly one radio button ends up checked, matching the stored upload type string;
        // `Enum.Parse` needs that string to be a member name.
        HttpUpload.IsChecked = uploadType == UploadTypeEnum.http;
        OssUpload.IsChecked = uploadType == UploadTypeEnum.oss;
        FtpUpload.IsChecked = uploadType == UploadTypeEnum.ftp;
        // The tip appears when the settings came from the server; in that case `SaveConfig` skips
        // writing the upload settings.
        TipsText.Visibility = _commonSettingsOptions.ConfigOrigin == ConfigOriginEnum.Server
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The stored port list is shown as one comma-joined string, the same form that
        // `SaveConfig` parses back.
        ExcludeCOMNames.Text = string.Join(",", LocalConfigUtils.GetExcludeCOMNames());
        // The reset-to-default button is shown only when a company is set and `DefaultConfigs` has
        // an entry for it, which is the same check `ResetDefault` makes.
        if (!string.IsNullOrWhiteSpace(_commonSettingsOptions.Company) &&
            DefaultConfigs.Configs.TryGetValue(_commonSettingsOptions.Company, out _))
        {
            DefaultSettings.Visibility = Visibility.Visible;
        }
        
        _timer.Start(); // 启动计时器
    }
    

    /// <summary>
    ///  保存信息
    /// </summary>
    private void SaveConfig()
    {
        // 保存排除的串口
        var txt = ExcludeCOMNames.Text;
        // Full-width commas are normalised and names upper-cased, so "com3，com5" is saved as
        // "COM3,COM5".
        var newTxt = txt.Replace("，", ",").ToUpper();
        var newList = LocalConfigUtils.SetExcludeCOMNames(newTxt);
        // Replacing the main window's collection pushes the new exclusion list to the port
        // handling at once.
        AppStartup.App.GetRequiredService<MainWindowModel>().ExcludeComs = new ObservableCollection<string>(newList);

        // 保存配置
        if (_commonSettingsOptions is not null)
        {
            // Upload settings are written only for a local config; with a server config, only the
            // excluded-port list above is saved.
            if (_commonSettingsOptions.ConfigOrigin == ConfigOriginEnum.Local)
            {
                var uploadType = Enum.Parse<UploadTypeEnum>(_commonSettingsOptions.UploadType);
                // Passwords are copied in from the password boxes first, so the FTP save below
                // stores what the user typed.
                _commonSettingsOptions.FtpConfig.FtpPass = FtpPass.Password;
                _commonSettingsOptions.OssConfig.AccessKeySecret = AccessKeySecret.Password;
                LiteDbUtils.SetAutoUpload(_commonSettingsOptions.AutoUpload);
                LiteDbUtils.SetUploadType(uploadType);
                LiteDbUtils.SetUploadCompletedDelete(_commonSettingsOptions.UploadDelete);
                // Only the settings of the active upload type are saved; the other types keep
                // whatever was stored before.
                switch (uploadType)
                {
                    case UploadTypeEnum.oss:
                        LiteDbUtils.SaveOssUploadConfig(
                            _commonSettingsOptions.OssConfig.AccessKeyId,
                            _commonSettingsOptions.OssConfig.AccessKeySecret,
                            _commonSettingsOptions.OssConfig.OssEndpoint,
                            _commonSettingsOptions.OssConfig.OssBucketName,
                            _commonSettingsOptions.OssConfig.Region,
                            _commonSettingsOptions.OssConfig.OssType.ToString());
                        break;
                    case UploadTypeEnum.http:
                        LiteDbUtils.SaveHttpUploadConfig(_commonSettingsOptions.HttpConfig.UploadEndpoint);
                        break;
                    case UploadTypeEnum.ftp:
                        LiteDbUtils.SaveFtpUploadConfig(
                            _commonSettingsOptions.FtpConfig.FtpHost,
                            _commonSettingsOptions.FtpConfig.FtpPort,
                            _commonSettingsOptions.FtpConfig.FtpUser,
                            _commonSettingsOptions.FtpConfig.FtpPass,
                            _commonSettingsOptions.FtpConfig.FtpDir,
                            _commonSettingsOptions.FtpConfig.FtpEncryption,
                            _commonSettingsOptions.FtpConfig.UploadRateLinmt);
                        break;
                }
            }
        }
    }
    /// <summary>
    /// 更改参数项
    /// </summary>
    private void ChangeFormItem()
    {
        if (_commonSettingsOptions is null) return;
        // The list is rebuilt on every call; its first, empty entry lets no region be chosen.
        var cosRegionLists = new ObservableCollection<CosRegionInfo>(
            new List<CosRegionInfo>
            {
                new CosRegionInfo(){Label = "", Value = ""},
                new CosRegionInfo(){Label = "广州", Value = "ap-guangzhou"},
                new CosRegionInfo(){Label = "北京一区", Value = "ap-beijing-1"},
                new CosRegionInfo(){Label = "北京", Value = "ap-beijing"},
                new CosRegionInfo(){Label = "南京", Value = "ap-nanjing"},
                new CosRegionInfo(){Label = "上海", Value = "ap-shanghai"},
                new CosRegionInfo(){Label = "成都", Value = "ap-chengdu"},
                new CosRegionInfo(){Label = "重庆", Value = "ap-chongqing"}
            });
        Region.ItemsSource = cosRegionLists;
        // The stored region is selected again only if it matches one entry's Value; an unknown
        // value leaves the combo box unselected.
        if (!string.IsNullOrWhiteSpace(_commonSettingsOptions.OssConfig.Region))
        {
            var cosRegionInfo = cosRegionLists.FirstOrDefault(t => t.Value == _commonSettingsOptions.OssConfig.Region);
            if (cosRegionInfo is not null)
            {
                Region.SelectedItem = cosRegionInfo;
            }
        }

        var uploadType = Enum.Parse<UploadTypeEnum>(_commonSettingsOptions.UploadType);
        HttpUploadEndpoint.Visibility = uploadType == UploadTypeEnum.http
            ? Visibility.Visible
            : Visibility.Collapsed;
        OssEndpoint.Visibility = uploadType == UploadTypeEnum.oss ? Visibility.Visible : Visibility.Collapsed;
        OssBucketName.Visibility = uploadType == UploadTypeEnum.oss ? Visibility.Visible : Visibility.Collapsed;
        Aliyun.IsChecked = _commonSettingsOptions.OssConfig.OssType == OssType.Aliyun;
        Tencent.IsChecked = _commonSettingsOptions.OssConfig.OssType == OssType.Tencent;
        // Region appears only in OSS mode with the second OSS type, the same rule
        // `OssType_OnChecked` applies.
        Region.Visibility = uploadType == UploadTypeEnum.oss && _commonSettingsOptions.OssConfig.OssType == OssType.Tencent
            ? Visibility.Visible
            : Visibility.Collapsed;
        AccessKeyId.Visibility = uploadType == UploadTypeEnum.oss ? Visibility.Visible : Visibility.Collapsed;
        AccessKeySecret.Visibility = uploadType == UploadTypeEnum.oss ? Visibility.Visible : Visibility.Collapsed;
        FtpHost.Visibility = uploadType == UploadTypeEnum.ftp ? Visibility.Visible : Visibility.Collapsed;
        FtpPort.Visibility = uploadType == UploadTypeEnum.ftp ? Visibility.Visible : Visibility.Collapsed;
        FtpUser.Visibility = uploadType == UploadTypeEnum.ftp ? Visibility.Visible : Visibility.Collapsed;
        FtpPass.Visibility = uploadType == UploadTypeEnum.ftp ? Visibility.Visible : Visibility.Collapsed;
        FtpDir.Visibility = uploadType == UploadTypeEnum.ftp ? Visibility.Visible : Visibility.Collapsed;
        FtpEncryption.Visibility = uploadType == UploadTypeEnum.ftp ? Visibility.Visible : Visibility.Collapsed;
        FtpRateLimit.Visibility = uploadType == UploadTypeEnum.ftp ? Visibility.Visible : Visibility.Collapsed;
        // The update button is hidden when the UI config says so, whatever the upload type.
        UpdateButton.Visibility = _commonSettingsOptions.UiConfig.HiddenUpdate ? Visibility.Collapsed : Visibility.Visible;
    }



    /// <summary>
    /// Syncs the three radio buttons to `UploadType`, then redraws the form; a value outside the
    /// three cases leaves everything as it is.
    /// </summary>
    private void EditConfigView_OnLoaded()
    {
        if (_commonSettingsOptions is null) return;
        var uploadType = Enum.Parse<UploadTypeEnum>(_commonSettingsOptions.UploadType);

        switch (uploadType)
        {
            case UploadTypeEnum.oss:
                HttpUpload.IsChecked = false;
                OssUpload.IsChecked = true;
                FtpUpload.IsChecked = false;
                this.Dispatcher.Invoke(ChangeFormItem);
                break;
            case UploadTypeEnum.http:
                HttpUpload.IsChecked = true;
                OssUpload.IsChecked = false;
                FtpUpload.IsChecked = false;
                this.Dispatcher.Invoke(ChangeFormItem);
                break;
            case UploadTypeEnum.ftp:
                HttpUpload.IsChecked = false;
                OssUpload.IsChecked = false;
                FtpUpload.IsChecked = true;
                this.Dispatcher.Invoke(ChangeFormItem);
                break;
        }
    }

    /// <summary>
    /// Records which OSS type radio button was picked and toggles Region to match; a sender that is
    /// not a RadioButton changes nothing.
    /// </summary>
    private void OssType_OnChecked(object sender, RoutedEventArgs e)
    {
        if (_commonSettingsOptions is null) return;
        var radioButton = sender as RadioButton;
        if (radioButton is not null)
        {
            if (radioButton == Aliyun)
            {
                _commonSettingsOptions.OssConfig.OssType = OssType.Aliyun;
                Region.Visibility = Visibility.Collapsed;
            }

            if (radioButton == Tencent)
            {
                _commonSettingsOptions.OssConfig.OssType = OssType.Tencent;
                Region.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Checks all three mode buttons, so it gives the same result whichever one raised the event.
    /// The chosen type is saved to LiteDb right away, not only on return.
    /// </summary>
    private void OssUpload_OnChecked(object sender, RoutedEventArgs e)
    {
        if (_commonSettingsOptions is null) return;
        

        if (OssUpload.IsChecked == true)
        {
            LiteDbUtils.SaveUploadType(UploadTypeEnum.oss);
            _commonSettingsOptions.UploadType = UploadTypeEnum.oss.ToString();
            OssTypeBox.Visibility = Visibility.Visible; // 显示oss类型选择区域
            // Region is shown first, but the `EditConfigView_OnLoaded` call below runs
            // `ChangeFormItem`, which hides it again unless the second OSS type is selected.
            Region.Visibility = Visibility.Visible; // 切换oss类型时要重置region为必选状态
            EditConfigView_OnLoaded();
        }

        if (HttpUpload.IsChecked == true)
        {
            LiteDbUtils.SaveUploadType(UploadTypeEnum.http);
            _commonSettingsOptions.UploadType = UploadTypeEnum.http.ToString();
            OssTypeBox.Visibility = Visibility.Collapsed;
            Region.Visibility = Visibility.Collapsed;
            EditConfigView_OnLoaded();
        }

        if (FtpUpload.IsChecked == true)
        {
            LiteDbUtils.SaveUploadType(UploadTypeEnum.ftp);
            _commonSettingsOptions.UploadType = UploadTypeEnum.ftp.ToString();
            OssTypeBox.Visibility = Visibility.Collapsed;
            Region.Visibility = Visibility.Collapsed;
            EditConfigView_OnLoaded();
        }
    }

    /// <summary>
    /// Saves first, then turns uploading back on when auto-upload is set; `SaveConfig` handles a
    /// missing options object by itself.
    /// </summary>
    private void ReturnButton_OnClick(object sender, RoutedEventArgs e)
    {
        SaveConfig();
        if (_commonSettingsOptions is null) return;
        if (_commonSettingsOptions.AutoUpload)
        {
            var model = AppStartup.App.GetRequiredService<MainWindowModel>();
            model.SetEnableUpload(true);
        }
    }

    private void btnReStart_Click(object sender, RoutedEventArgs e)
    {
        var upgradeViewModel = AppStartup.App.GetRequiredService<UpgradeViewModel>();
        upgradeViewModel.RestartApplication(restart:true);
    }

    private void CheckUpdate(object sender, RoutedEventArgs e)
    {
        var upgradeViewModel = AppStartup.App.GetRequiredService<UpgradeViewModel>();
        // The continuation runs off the UI thread, so either dialog has to be created through the
        // Dispatcher. A failed check is logged by CheckUpdate and answers false.
        upgradeViewModel.CheckUpdate().ContinueWith(t =>
        {
            if (t.Result)
            {
                App.Current.Dispatcher.Invoke(() =>
                {
                    var upgradeView = new UpgradeView();
                    var showDialog = Dialog.Show(upgradeView);
                    // The view's close event is wired to the dialog returned by `Dialog.Show`, so
                    // the upgrade view can close its own dialog.
                    upgradeView.CloseViewEvent += () => { showDialog.Close(); };
                });
            }
            else
            {
                App.Current.Dispatcher.Invoke(() => MessageBox.Show("当前已是最新版本"));
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs on a pool thread so the network time query and serial writes do not block the UI.
    /// </summary>
    private void SetTimeClick(object sender, RoutedEventArgs e)
    {
        // 设置工牌时间为当前网络时间
        Task.Run(async () =>
        {
            // Network time is fetched once and the same value is sent to every port.
            var currentTime = await NtpTime.GetNetworkTimeAsync(_commonSettingsOptions.NtpServer);
            var model = AppStartup.App.GetRequiredService<MainWindowModel>();
            // Each enabled port gets its own new SerialPort; a failure on one port is logged and
            // the loop goes on to the next.
            foreach (string portName in model.EnablePortNames.Keys)
            {
                var sp = MainWindowModel.CreateSerialPort(portName);
                try
                {
                    if (!sp.IsOpen)
                    {
                        sp.Open();
                    }
                    // The time goes out as 14 digits, year through seconds, after the AT+STIME=
                    // prefix.
                    sp.WriteLine($"AT+STIME={currentTime.ToString("yyyyMMddHHmmss")}");
                    sp.Close();
                }
                catch (Exception ex)
                {
                    Log.Warning("设置工牌时间失败：{msg}",ex.Message);
                }
                finally
                {
                    // Runs whether or not the write failed, so every port created here is closed
                    // before the next one.
                    sp.SafeClose();
                    Log.Information("设置工牌时间成功");
                }
            }
        });
    }

    private void FtpRateLimit_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects any typed text that is not all digits, so the rate limit field holds only
        // digits.
        e.Handled = !Regex.IsMatch(e.Text, "^[0-9]+$"); // 仅允许数字
    }
    private void FtpRateLimit_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+V is blocked because pasted text does not pass through the digit check above.
        if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            e.Handled = true; // 阻止粘贴操作
        }
    }
    private void COM_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // For a single typed character, this accepts only letters, digits and either comma.
        e.Handled = !Regex.IsMatch(e.Text, "[0-9A-Za-z,，]+$"); // 仅允许数字，英文，，，逗号
    }
    /// <summary>
    /// Saves the exclusion list on every edit, but only while the whole text is letters, digits and
    /// commas; an empty box does not match, so clearing it saves nothing here.
    /// </summary>
    private void ExcludeCOMNames_OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // 保存配置
        if (Regex.IsMatch(ExcludeCOMNames.Text, "^[0-9A-Za-z,，]+$"))
        {
            var txt = ExcludeCOMNames.Text;
            var newTxt = txt.Replace("，", ",").ToUpper();
            var newList = LocalConfigUtils.SetExcludeCOMNames(newTxt);
            AppStartup.App.GetRequiredService<MainWindowModel>().ExcludeComs = new ObservableCollection<string>(newList);
        }
    }

    /// <summary>
    /// Applies the company's default config when one exists: the first matching DTO type whose
    /// secret or endpoint is non-empty is applied, and the method then returns.
    /// </summary>
    private void ResetDefault(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_commonSettingsOptions.Company) &&
            DefaultConfigs.Configs.TryGetValue(_commonSettingsOptions.Company, out var config))
        {
            try
            {
                if (config is FtpConfigDto ftpConfigDto && !string.IsNullOrWhiteSpace(ftpConfigDto.FtpPass))
                {
                    // Safe mode is switched off around the write so the inner password box can be
                    // set directly, then switched back on.
                    FtpPass.IsSafeEnabled = false;
                    FtpPass.ActualPasswordBox.Password = ftpConfigDto.FtpPass;
                    FtpPass.IsSafeEnabled = true;
                    _commonSettingsOptions.FtpConfig.FtpPass = ftpConfigDto.FtpPass;
                    _commonSettingsOptions.FtpConfig.FtpDir = ftpConfigDto.FtpDir;
                    _commonSettingsOptions.FtpConfig.FtpUser = ftpConfigDto.FtpUser;
                    _commonSettingsOptions.FtpConfig.FtpHost = ftpConfigDto.FtpHost;
                    // The port goes through its string form; a value that does not parse as an int
                    // becomes 22, while 21 stays 21.
                    _commonSettingsOptions.FtpConfig.FtpPort =
                        int.TryParse(ftpConfigDto.FtpPort.ToString(), out var port) ? port : 22;
                    _commonSettingsOptions.FtpConfig.FtpEncryption = ftpConfigDto.FtpEncryption;
                    _commonSettingsOptions.FtpConfig.UploadRateLinmt = ftpConfigDto.UploadRateLinmt;
                    // Checks the FTP mode button after the options are filled, so any form refresh
                    // it causes shows the new values.
                    FtpUpload.IsChecked = true;
                    return;
                }

                if (config is AliOssConfigDto ossConfigDto && !string.IsNullOrWhiteSpace(ossConfigDto.AccessKeySecret))
                {
                    // The OSS branch fills the form controls rather than the options object.
                    AccessKeyId.Text = ossConfigDto.AccessKeyId;
                    AccessKeySecret.Password = ossConfigDto.AccessKeySecret;
                    OssBucketName.Text = ossConfigDto.OssBucketName;
                    OssEndpoint.Text = ossConfigDto.OssEndpoint;
                    OssUpload.IsChecked = true;
                    return;
                }

                if (config is HttpConfigDto httpConfigDto && !string.IsNullOrWhiteSpace(httpConfigDto.UploadEndpoint))
                {
                    HttpUploadEndpoint.Text = httpConfigDto.UploadEndpoint;
                    HttpUpload.IsChecked = true;
                }
            }
            finally
            {
                // Runs even after the early returns above, so whichever defaults were applied are
                // saved at once.
                SaveConfig();
            }
        }
    }

    /// <summary>
    /// Stores the Value of the chosen region; picking the empty first entry stores an empty string.
    /// </summary>
    private void RegionChanged(object sender, SelectionChangedEventArgs e)
    {
        var comboBox = sender as HandyControl.Controls.ComboBox;
        if (comboBox is not null && comboBox.SelectedItem is CosRegionInfo cosRegionInfo)
        {
            _commonSettingsOptions.OssConfig.Region = cosRegionInfo.Value;
        }
    }
}
