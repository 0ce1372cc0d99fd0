using BirdMessenger;
using Evmevik.Application.UploadBadgeOffline;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Microsoft.Extensions.DependencyInjection;

namespace UploadBadgeOffline.Tests;

/// <summary>
/// The providers the container registers, sending to the stand-in server as appsettings.json sets
/// them up (FTP with encryption on).
/// </summary>
[Collection("server")]
public class UploadProviderTests(ServerFixture server)
{
    /// <summary>
    /// The file name carries the device prefix, as a cache copy's does, and the record is added so
    /// its renewal URL can be set and read.
    /// </summary>
    private static DataGridItemDto CachedFile(byte[] content)
    {
        var deviceNo = TestData.NewDeviceNo();
        var path = TestData.NewFile($"{deviceNo}_20240101_0900.mp3", content);
        LiteDbUtils.Add(path, deviceNo);
        return new DataGridItemDto { CacheFilePath = path, DeviceNo = deviceNo };
    }

    /// <summary>
    /// Single fails if two providers claim the same upload type.
    /// </summary>
    private static IUploadProvider Provider(UploadTypeEnum uploadType) =>
        AppStartup.App.GetServices<IUploadProvider>().Single(t => t.UploadType == uploadType);

    [Theory]
    [InlineData(UploadTypeEnum.http)]
    [InlineData(UploadTypeEnum.oss)]
    [InlineData(UploadTypeEnum.ftp)]
    public async Task EachMethodDeliversTheFilesBytes(UploadTypeEnum uploadType)
    {
        using var host = AppStartup.Build([]);
        // 300,000 random bytes drawn from all 256 values, so any byte change or truncation shows
        // up in the comparison.
        var content = Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(t => (byte)t).ToArray(), 300_000);
        var item = CachedFile(content);
        var name = Path.GetFileName(item.CacheFilePath);

        var url = await Provider(uploadType).UploadAsync(item, default);

        // FTP files are read straight from disk under the server's ftp/recordings folder; the
        // other types are fetched from the returned URL.
        var stored = uploadType == UploadTypeEnum.ftp
            ? await File.ReadAllBytesAsync(Path.Combine(server.DataDir, "ftp", "recordings", name))
            : await server.Http.GetByteArrayAsync(url);
        Assert.Equal(content, stored);
        if (uploadType == UploadTypeEnum.oss) Assert.Equal($"http://127.0.0.1:5080/recordings/{item.DeviceNo}/{name}", url);
        if (uploadType == UploadTypeEnum.ftp) Assert.Equal($"ftp://127.0.0.1:2121/recordings/{name}", url);
    }

    [Fact]
    public async Task TusResumesFromTheRenewalUrlWithoutResendingTheFirstPart()
    {
        using var host = AppStartup.Build([]);
        // 2,500,000 bytes: the first 1,000,000 are sent by hand below and the provider must send
        // only the remaining 1,500,000.
        var content = Random.Shared.GetItems<byte>([1, 2, 3, 4], 2_500_000);
        var item = CachedFile(content);
        var tus = new TusClient(server.Http);
        var upload = await tus.CreateAsync(new Uri("http://127.0.0.1:5080/files/"), content.Length,
            new Dictionary<string, string>(), default);
        await tus.PatchAsync(upload, new MemoryStream(content[..1_000_000]), 0, _ => { }, default);
        // Saving the upload's URL as the renewal URL is what makes the provider resume it.
        LiteDbUtils.SetRenewalUrl(item.CacheFilePath, upload.ToString());

        var url = await Provider(UploadTypeEnum.http).UploadAsync(item, default);

        // Getting back the same URL shows the provider continued the existing upload instead of
        // creating a new one.
        Assert.Equal(upload.ToString(), url);
        Assert.Equal(content, await server.Http.GetByteArrayAsync(url));
        Assert.Equal(100, item.UploadProgress);
    }

    [Fact]
    public async Task AForgottenUploadFailsWithA404Message()
    {
        using var host = AppStartup.Build([]);
        var item = CachedFile([1, 2, 3]);
        // The server never created this upload, so resuming it gets a 404 response.
        LiteDbUtils.SetRenewalUrl(item.CacheFilePath, "http://127.0.0.1:5080/files/forgotten");

        var ex = await Assert.ThrowsAnyAsync<Exception>(() => Provider(UploadTypeEnum.http).UploadAsync(item, default));

        Assert.Contains("(404)", ex.Message);
    }
}
