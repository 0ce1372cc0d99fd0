using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ViewModel;

namespace Evmevik.Application.UploadBadgeOffline.Views;

/// <summary>
/// The server and time server addresses. The fields edit the settings in force; return saves them.
/// </summary>
public partial class NetworkSettingsView : UserControl
{
    private readonly CommonSettingsOptions _commonSettingsOptions;

    public NetworkSettingsView()
    {
        InitializeComponent();
        _commonSettingsOptions = AppStartup.App.GetRequiredService<CommonSettingsOptions>();
        DataContext = _commonSettingsOptions;
    }

    private async void TestButton_OnClick(object sender, RoutedEventArgs e)
    {
        TestResult.Text = "测试中...";
        // Read on the UI thread before Task.Run; the pings then block a pool thread, not the view.
        var serverUrl = _commonSettingsOptions.ServerUrl;
        var ntpServer = _commonSettingsOptions.NtpServer;
        var (server, ntp) = await Task.Run(() =>
        {
            // A URL gives its host; anything else, such as a bare host name, is pinged as typed.
            var serverHost = Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) ? uri.Host : serverUrl;
            // An empty address counts as not reachable without any ping.
            return (!string.IsNullOrWhiteSpace(serverHost) && NtpTime.PingHost(serverHost),
                !string.IsNullOrWhiteSpace(ntpServer) && NtpTime.PingHost(ntpServer));
        });
        TestResult.Text = $"服务器：{(server ? "可连接" : "不可连接")}  时间服务器：{(ntp ? "可连接" : "不可连接")}";
    }

    private void ReturnButton_OnClick(object sender, RoutedEventArgs e)
    {
        LiteDbUtils.SaveNetworkConfig(_commonSettingsOptions.ServerUrl, _commonSettingsOptions.NtpServer);
        AppStartup.App.GetRequiredService<MainWindowModel>().OpenSettings = false;
    }
}
