/*
 * Uploads one cached file through FluentFTP, reading the FTP settings afresh on each call and
 * reporting progress into the row.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using FluentFTP;

namespace Evmevik.Application.UploadBadgeOffline.Service;

/// <summary>
/// Uploads into FtpDir on FtpHost:FtpPort; FtpEncryption asks for explicit FTPS and
/// UploadRateLinmt limits the rate in KB/s (0: none).
/// </summary>
public class FtpUploadProvider(CommonSettingsOptions commonSettingsOptions) : IUploadProvider
{
    public UploadTypeEnum UploadType => UploadTypeEnum.ftp;

    public async Task<string> UploadAsync(DataGridItemDto item, CancellationToken cancellationToken)
    {
        var ftp = commonSettingsOptions.FtpConfig;
        await using var client = new AsyncFtpClient(ftp.FtpHost, ftp.FtpUser, ftp.FtpPass, ftp.FtpPort);
        client.Config.EncryptionMode = ftp.FtpEncryption ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
        client.Config.ValidateAnyCertificate = true;
        // A negative limit is clamped to 0 before the unsigned cast, which would otherwise wrap to
        // a huge value.
        client.Config.UploadRateLimit = (uint)Math.Max(ftp.UploadRateLinmt, 0);
        await client.Connect(cancellationToken);
        // Slashes are trimmed so the remote path has exactly one leading slash: FtpDir "/a/b/" and
        // file x.wav give "/a/b/x.wav", and a blank dir gives "/x.wav".
        var dir = (ftp.FtpDir ?? string.Empty).Trim('/');
        var remotePath = $"{(dir.Length == 0 ? "" : "/" + dir)}/{Path.GetFileName(item.CacheFilePath)}";
        var status = await client.UploadFile(item.CacheFilePath, remotePath, FtpRemoteExists.Overwrite, true,
            FtpVerify.None, new Progress<FtpProgress>(p => item.UploadProgress = p.Progress), cancellationToken);
        // Any status other than Success, such as Skipped, returns an empty string, which the
        // interface treats as a failed upload.
        return status == FtpStatus.Success ? $"ftp://{ftp.FtpHost}:{ftp.FtpPort}{remotePath}" : string.Empty;
    }
}
