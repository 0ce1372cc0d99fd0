/*
 * Each call opens the cached file and looks up its tus upload URL in LiteDB by file name. It then
 * sends the file's bytes from the offset that the server reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BirdMessenger;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;

namespace Evmevik.Application.UploadBadgeOffline.Service;

/// <summary>
/// Uploads over tus to HttpConfig.UploadEndpoint. The upload's URL is kept as the file's renewal
/// URL, so a later attempt resumes from the offset the server holds.
/// </summary>
public class HttpUploadProvider(CommonSettingsOptions commonSettingsOptions) : IUploadProvider
{
    private static readonly HttpClient HttpClient = new();

    public UploadTypeEnum UploadType => UploadTypeEnum.http;

    public async Task<string> UploadAsync(DataGridItemDto item, CancellationToken cancellationToken)
    {
        var client = new TusClient(HttpClient);
        await using var stream = File.OpenRead(item.CacheFilePath);
        // The lookup is keyed by the cache file's name; with no record the URL is null, so a new
        // upload is created and SetRenewalUrl then stores nothing, which leaves nothing to resume
        // later.
        var renewalUrl = LiteDbUtils.GetRenewalUrl(item.CacheFilePath);
        Uri fileUrl;
        long offset = 0;
        if (string.IsNullOrWhiteSpace(renewalUrl))
        {
            fileUrl = await client.CreateAsync(new Uri(commonSettingsOptions.HttpConfig.UploadEndpoint), stream.Length,
                new Dictionary<string, string>
                {
                    ["filename"] = Path.GetFileName(item.CacheFilePath),
                    ["deviceNo"] = item.DeviceNo
                }, cancellationToken);
            // The URL is saved right after creation and before any bytes are sent, so an
            // interrupted PATCH can resume on the next attempt.
            LiteDbUtils.SetRenewalUrl(item.CacheFilePath, fileUrl.ToString());
        }
        else
        {
            fileUrl = new Uri(renewalUrl);
            // The server's offset decides where sending restarts: if the server holds 40 MB of a
            // 100 MB file, the stream resumes at 40 MB.
            offset = await client.GetOffsetAsync(fileUrl, cancellationToken);
        }

        await client.PatchAsync(fileUrl, stream, offset, sent => item.UploadProgress = sent * 100d / stream.Length,
            cancellationToken);
        return fileUrl.ToString();
    }
}
