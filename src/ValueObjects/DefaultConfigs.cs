using System.Collections.Generic;
using Evmevik.Application.UploadBadgeOffline.Dto;

namespace Evmevik.Application.UploadBadgeOffline.ValueObjects;

/// <summary>
/// A company's default upload config, which the settings view's reset button restores: an
/// FtpConfigDto, AliOssConfigDto or HttpConfigDto.
/// </summary>
public static class DefaultConfigs
{
    public static readonly Dictionary<string, object> Configs = new()
    {
        ["示例科创"] = new HttpConfigDto { UploadEndpoint = "http://127.0.0.1:5080/files/" }
    };
}
