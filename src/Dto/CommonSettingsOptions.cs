using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

/// <summary>
/// The settings in force: appsettings.json, overlaid at start by what was saved locally, or the
/// company's config from the server. The settings views bind to this one instance.
/// </summary>
public partial class CommonSettingsOptions : ObservableObject
{
    [ObservableProperty] private string _serverUrl;
    [ObservableProperty] private string _ntpServer;
    [ObservableProperty] private string _titlePrefix;
    [ObservableProperty] private string _company;
    [ObservableProperty] private string _uploadType = nameof(UploadTypeEnum.http);
    [ObservableProperty] private bool _autoUpload;
    [ObservableProperty] private bool _uploadDelete;
    [ObservableProperty] private ConfigOriginEnum _configOrigin;
    [ObservableProperty] private FtpConfigDto _ftpConfig = new();
    [ObservableProperty] private AliOssConfigDto _ossConfig = new();
    [ObservableProperty] private HttpConfigDto _httpConfig = new();
    [ObservableProperty] private UiConfigDto _uiConfig = new();

    /// <summary>
    /// With timeoutMs above 0 the company's config is asked of the server, waiting at most that
    /// long; an answer is applied and the origin becomes Server. Otherwise the settings in force,
    /// as the views edit them, stay as they are.
    /// </summary>
    public void RefreshConfig(int timeoutMs)
    {
        if (timeoutMs <= 0) return;
        var serverConfig = GetServerConfig(timeoutMs);
        if (string.IsNullOrWhiteSpace(serverConfig)) return;
        new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(serverConfig)))
            .Build().Bind(this);
        ConfigOrigin = ConfigOriginEnum.Server;
    }

    private string GetServerConfig(int timeoutMs)
    {
        try
        {
            using var cancellationTokenSource = new CancellationTokenSource(timeoutMs);
            return Task.Run(() => BadgeServerApi.Create(ServerUrl).GetConfigAsync(Company, cancellationTokenSource.Token))
                .GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Log.Warning("获取服务器配置失败:{msg}", ex.Message);
            return null;
        }
    }
}
