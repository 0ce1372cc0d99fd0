namespace Evmevik.Application.UploadBadgeOffline.ValueObjects;

public enum StatusValueEnum
{
    Wait,
    Uploading,
    Pause,
    Stop,
    Completed,
    Fail
}

/// <summary>
/// Lower case, because the upload type is parsed from the settings' strings.
/// </summary>
public enum UploadTypeEnum
{
    http,
    oss,
    ftp
}

public enum ConfigOriginEnum
{
    Local,
    Server
}

public enum OssType
{
    Aliyun,
    Tencent
}
