/*
 * These are observable settings groups nested in CommonSettingsOptions. They are filled by
 * configuration binding under the FtpConfig, OssConfig, HttpConfig and UiConfig keys that
 * LiteDbUtils saves, for example FtpConfig:FtpHost.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

public partial class FtpConfigDto : ObservableObject
{
    [ObservableProperty] private string _ftpHost;
    /// <summary>
    /// Defaults to 21, the standard FTP control port, when no setting supplies a port.
    /// </summary>
    [ObservableProperty] private int _ftpPort = 21;
    [ObservableProperty] private string _ftpUser;
    [ObservableProperty] private string _ftpPass;
    [ObservableProperty] private string _ftpDir;
    [ObservableProperty] private bool _ftpEncryption;

    /// <summary>
    /// Upload rate limit in KB/s; 0 means no limit.
    /// </summary>
    [ObservableProperty] private int _uploadRateLinmt;
}

public partial class AliOssConfigDto : ObservableObject
{
    [ObservableProperty] private string _accessKeyId;
    [ObservableProperty] private string _accessKeySecret;
    [ObservableProperty] private string _ossEndpoint;
    [ObservableProperty] private string _ossBucketName;
    [ObservableProperty] private string _region;
    /// <summary>
    /// OssType.Tencent makes OssUploadProvider build the endpoint from Region when OssEndpoint is
    /// blank.
    /// </summary>
    [ObservableProperty] private OssType _ossType;
}

public partial class HttpConfigDto : ObservableObject
{
    [ObservableProperty] private string _uploadEndpoint;
}

public partial class UiConfigDto : ObservableObject
{
    [ObservableProperty] private bool _hiddenUpdate;
}
