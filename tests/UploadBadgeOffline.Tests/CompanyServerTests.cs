using Evmevik.Application.UploadBadgeOffline;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace UploadBadgeOffline.Tests;

/// <summary>
/// Every class in the "server" collection shares one ServerFixture, and xUnit runs that
/// collection's tests one after another.
/// </summary>
[Collection("server")]
public class CompanyServerTests(ServerFixture server)
{
    [Fact]
    public async Task OnlyARegisteredBadgeIsEnabled()
    {
        using var host = AppStartup.Build([]);
        var uploadService = AppStartup.App.GetRequiredService<IUploadService>();

        Assert.True((await uploadService.CheckDeviceAsync("A12", default)).Enable);
        // Only A12 is listed in the fixture's devices.json, so any other number comes back not
        // enabled.
        Assert.False((await uploadService.CheckDeviceAsync("B34", default)).Enable);
    }

    [Fact]
    public async Task AnUploadRecordReachesTheServerAndMarksTheLogSent()
    {
        using var host = AppStartup.Build([]);
        var uploadService = AppStartup.App.GetRequiredService<IUploadService>();
        var deviceNo = TestData.NewDeviceNo();
        var file = new FileInfo(TestData.NewFile("20240101_0900.mp3", [1, 2, 3]));
        // The returned identity is the LiteDB key that IsUpload reads back below.
        var identity = LiteDbUtils.Add(file.FullName, deviceNo);

        Assert.True(await uploadService.CreateUploadFileAsync(deviceNo, file, "http://127.0.0.1:5080/files/1", true, default));
        // The log call is what sets UploadLog on the record, as the assert after it checks.
        await uploadService.CreateUploadFileLogAsync(deviceNo, file, file.FullName, "Error", "boom", default);

        Assert.True(LiteDbUtils.IsUpload(identity).UploadLog);
        // Assert.Single fails if the server holds no record for this device, or more than one.
        var record = Assert.Single(await server.ListAsync("/api/files"),
            t => t.GetProperty("deviceNo").GetString() == deviceNo);
        // The stored name is the bare file name, not the identity, and size 3 is the three bytes
        // written above.
        Assert.Equal(("20240101_0900.mp3", 3), (record.GetProperty("filename").GetString(), record.GetProperty("size").GetInt32()));
        Assert.Contains(await server.ListAsync("/api/files/logs"),
            t => t.GetProperty("deviceNo").GetString() == deviceNo && t.GetProperty("message").GetString() == "boom");
    }

    [Fact]
    public async Task WithTheServerDownNothingIsEnabledOrMarkedAndNothingThrows()
    {
        using var host = AppStartup.Build([]);
        // Nothing listens on port 1, so every request fails at connect; the options instance is
        // changed before the service is resolved.
        AppStartup.App.GetRequiredService<CommonSettingsOptions>().ServerUrl = "http://127.0.0.1:1";
        var uploadService = AppStartup.App.GetRequiredService<IUploadService>();
        var deviceNo = TestData.NewDeviceNo();
        var file = new FileInfo(TestData.NewFile("20240101_0900.mp3", [1]));
        var identity = LiteDbUtils.Add(file.FullName, deviceNo);

        // Even the registered badge reports not enabled once the server can't be reached.
        Assert.False((await uploadService.CheckDeviceAsync("A12", default)).Enable);
        Assert.False(await uploadService.CreateUploadFileAsync(deviceNo, file, "url", true, default));
        // A failed upload record leaves the log flag unset.
        Assert.False(LiteDbUtils.IsUpload(identity).UploadLog);
        // There is no assertion here: the test passes as long as neither the dead server nor a
        // missing file makes this throw.
        await uploadService.CreateUploadFileLogAsync(deviceNo, new FileInfo("/nonexistent"), "/nonexistent", "Error", "x", default);
    }

    [Fact]
    public async Task ARemoteLogEntryArrivesAtTheServer()
    {
        using var host = AppStartup.Build([]);
        // Only this test starts the host, because the queued entry reaches the server only while
        // the host runs.
        await host.StartAsync();
        var deviceNo = TestData.NewDeviceNo();

        // TryWrite must accept the entry at once, or the assert fails.
        Assert.True(AppStartup.App.GetRequiredService<RemoteLogStore>().Writer
            .TryWrite(new ClientLogInput { DeviceNo = deviceNo, Message = "读取失败" }));

        // Delivery is asynchronous, so this polls up to 50 times at 100 ms, about 5 s, before the
        // final check.
        for (var i = 0; i < 50 && !(await server.ListAsync("/api/client-logs"))
                 .Any(t => t.GetProperty("deviceNo").GetString() == deviceNo); i++)
        {
            await Task.Delay(100);
        }

        Assert.Contains(await server.ListAsync("/api/client-logs"),
            t => t.GetProperty("deviceNo").GetString() == deviceNo && t.GetProperty("message").GetString() == "读取失败");
        await host.StopAsync();
    }

    [Fact]
    public void TheStartTakesTheCompanyConfigFromTheServerWhenThereIsOne()
    {
        // With settings cleared and AutoUpload saved as true, the server's "AutoUpload": false can
        // only show up if it overrides the local value.
        TestData.ClearSettings();
        LiteDbUtils.SetAutoUpload(true);
        var configs = Directory.CreateDirectory(Path.Combine(server.DataDir, "configs")).FullName;
        // The server serves the config by this file name from its configs folder; the OSS bucket
        // value is distinct so its origin is plain.
        File.WriteAllText(Path.Combine(configs, "示例科创.json"),
            "{\"UploadType\":\"oss\",\"AutoUpload\":false,\"UploadDelete\":true,\"OssConfig\":{\"OssBucketName\":\"server-bucket\"}}");
        try
        {
            using (AppStartup.Build([]))
            {
                var options = AppStartup.App.GetRequiredService<CommonSettingsOptions>();
                Assert.Equal((ConfigOriginEnum.Server, "oss", true, "server-bucket"),
                    (options.ConfigOrigin, options.UploadType, options.UploadDelete, options.OssConfig.OssBucketName));
                // The server value is also written back to the saved setting, replacing the true
                // saved above.
                Assert.False(LiteDbUtils.IsAutoUpload());
            }
        }
        finally
        {
            // Removing the file and the saved settings lets other tests, and the second build
            // below, see no server config.
            File.Delete(Path.Combine(configs, "示例科创.json"));
            TestData.ClearSettings();
        }

        // With no server config the options fall back to their local values: upload type "http"
        // and bucket "recordings".
        using (AppStartup.Build([]))
        {
            var options = AppStartup.App.GetRequiredService<CommonSettingsOptions>();
            Assert.Equal((ConfigOriginEnum.Local, "http", "recordings"),
                (options.ConfigOrigin, options.UploadType, options.OssConfig.OssBucketName));
        }
    }
}
