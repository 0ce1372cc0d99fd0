/*
 * Builds an S3 client on each call from the OSS settings in force, puts the cached file as one
 * object, and returns a path-style URL made from the endpoint, bucket and key.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;

namespace Evmevik.Application.UploadBadgeOffline.Service;

/// <summary>
/// Uploads to Aliyun OSS or Tencent COS through their S3 API, under "{deviceNo}/{file name}".
/// Aliyun takes OssEndpoint; Tencent takes its region's endpoint unless OssEndpoint is set.
/// </summary>
public class OssUploadProvider(CommonSettingsOptions commonSettingsOptions) : IUploadProvider
{
    public UploadTypeEnum UploadType => UploadTypeEnum.oss;

    public async Task<string> UploadAsync(DataGridItemDto item, CancellationToken cancellationToken)
    {
        var oss = commonSettingsOptions.OssConfig;
        var endpoint = oss.OssType == OssType.Tencent && string.IsNullOrWhiteSpace(oss.OssEndpoint)
            ? $"https://cos.{oss.Region}.myqcloud.com"
            : oss.OssEndpoint;
        // Path-style addressing keeps the bucket in the URL path, as the returned URL assumes;
        // checksums are computed and checked only when an operation requires them.
        var config = new AmazonS3Config
        {
            ServiceURL = endpoint,
            ForcePathStyle = true,
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED
        };
        if (!string.IsNullOrWhiteSpace(oss.Region)) config.AuthenticationRegion = oss.Region;
        using var client = new AmazonS3Client(new BasicAWSCredentials(oss.AccessKeyId, oss.AccessKeySecret), config);
        // Example: device 001 and cache file 001_a.wav give the key 001/001_a.wav.
        var key = $"{item.DeviceNo}/{Path.GetFileName(item.CacheFilePath)}";
        var request = new PutObjectRequest
        {
            BucketName = oss.OssBucketName,
            Key = key,
            FilePath = item.CacheFilePath,
            UseChunkEncoding = false
        };
        request.StreamTransferProgress += (_, e) => item.UploadProgress = e.PercentDone;
        await client.PutObjectAsync(request, cancellationToken);
        return $"{endpoint.TrimEnd('/')}/{oss.OssBucketName}/{key}";
    }
}
