/*
 * Wraps three company-server calls: checking a device, posting a file's upload record and posting
 * a file's error log. Posting the record also updates LiteDB, so the local record shows whether
 * the server received it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Microsoft.Extensions.Logging;

namespace Evmevik.Application.UploadBadgeOffline.Service;

public interface IUploadService
{
    Task<CheckDeviceOutput> CheckDeviceAsync(string deviceNo, CancellationToken cancellationToken);

    Task<bool> CreateUploadFileAsync(string deviceNo, FileInfo fileInfo, string fileUrl, bool uploaded,
        CancellationToken cancellationToken);

    Task CreateUploadFileLogAsync(string deviceNo, FileInfo fileInfo, string path, string level, string message,
        CancellationToken cancellationToken);
}

/// <summary>
/// Talks to the company server at CommonSettingsOptions.ServerUrl, read at every call. None of its
/// calls throws: a failure is logged and answered as "no".
/// </summary>
public class UploadService(ILogger<UploadService> logger, CommonSettingsOptions commonSettingsOptions) : IUploadService
{
    /// <summary>
    /// This is a property, so each use builds a new client over the shared handler.
    /// </summary>
    private IBadgeServerApi Api => BadgeServerApi.Create(commonSettingsOptions.ServerUrl);

    public async Task<CheckDeviceOutput> CheckDeviceAsync(string deviceNo, CancellationToken cancellationToken)
    {
        try
        {
            return await Api.GetDeviceAsync(deviceNo, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning("校验设备 {deviceNo} 失败:{msg}", deviceNo, ex.Message);
            // Any failure, including cancellation or an unreachable server, reads as a disabled
            // device rather than as an exception.
            return new CheckDeviceOutput { Enable = false };
        }
    }

    /// <summary>
    /// Posts the upload record; once the server has it, the file's record is marked "log sent".
    /// </summary>
    public async Task<bool> CreateUploadFileAsync(string deviceNo, FileInfo fileInfo, string fileUrl, bool uploaded,
        CancellationToken cancellationToken)
    {
        try
        {
            await Api.CreateUploadFileAsync(new
            {
                deviceNo,
                filename = fileInfo.Name,
                size = fileInfo.Length,
                fileCreatedAt = fileInfo.CreationTime,
                fileUrl,
                uploaded
            }, cancellationToken);
            // The identity is rebuilt from the device number and file name, so device 001 and
            // a.wav give 001_a.wav; if no record has that identity, nothing is marked but true is
            // still returned.
            LiteDbUtils.SetUploadLogCompleted(LiteDbUtils.HandleFilename(deviceNo, fileInfo.FullName));
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning("上传文件记录 {file} 失败:{msg}", fileInfo.FullName, ex.Message);
            // Returns false when the post or the local update throws; IsUploadLog then stays
            // false.
            return false;
        }
    }

    /// <summary>
    /// Failures are only logged, and the warning names the path argument rather than the FileInfo.
    /// </summary>
    public async Task CreateUploadFileLogAsync(string deviceNo, FileInfo fileInfo, string path, string level,
        string message, CancellationToken cancellationToken)
    {
        try
        {
            await Api.CreateUploadFileLogAsync(new
            {
                deviceNo,
                filename = fileInfo.Name,
                path,
                level,
                message
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning("上传错误日志 {file} 失败:{msg}", path, ex.Message);
        }
    }
}
