/*
 * Exercises LiteDbUtils record keeping and device number checks, settings saved before startup,
 * and the history search in MainWindowModel, all on the program's own LiteDB file. A record's
 * identity is the device number joined by an underscore to the badge file name, so a badge file
 * and its cache copy, which carries that prefix, resolve to one record. Upload state, renewal URL
 * and log flag are set through either path or the identity and read back through another. Settings
 * are cleared before and after the test that saves them, and the search test inserts rows straight
 * into the "fileInfos" collection.
 */
using Evmevik.Application.UploadBadgeOffline;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Dto.LiteDbDtos;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using LiteDB;
using Microsoft.Extensions.DependencyInjection;

namespace UploadBadgeOffline.Tests;

public class LiteDbUtilsTests
{
    [Fact]
    public void ABadgeFileAndItsCacheCopyShareOneRecordThroughItsLifecycle()
    {
        var deviceNo = TestData.NewDeviceNo();
        // The badge file has no prefix; the cache copy below has the device number prefixed, as
        // the identity does.
        var badgeFile = TestData.NewFile("20240101_0900.mp3", new byte[1536]);
        var cacheFile = TestData.NewFile($"{deviceNo}_20240101_0900.mp3", new byte[1536]);

        var identity = LiteDbUtils.Add(badgeFile, deviceNo);
        Assert.Equal($"{deviceNo}_20240101_0900.mp3", identity);
        // Adding the cache copy finds the existing record and returns the same identity instead of
        // making a second one.
        Assert.Equal(identity, LiteDbUtils.Add(cacheFile, deviceNo));
        var status = LiteDbUtils.IsUpload(cacheFile);
        Assert.False(status.UploadFile);
        // A lookup by the cache path reports the badge path that was added first.
        Assert.Equal(badgeFile, status.FileName);

        // The renewal URL is the point an interrupted HTTP upload resumes from, as
        // UploadProviderTests shows.
        LiteDbUtils.SetRenewalUrl(cacheFile, "http://127.0.0.1:5080/files/1");
        Assert.Equal("http://127.0.0.1:5080/files/1", LiteDbUtils.GetRenewalUrl(identity));
        LiteDbUtils.SetUploadCompleted(cacheFile, "http://127.0.0.1:5080/files/1");
        // Marking complete through the cache path and reading through the badge path and device
        // number shows both reach one record.
        status = LiteDbUtils.IsUpload(badgeFile, deviceNo);
        Assert.True(status.UploadFile);
        // The log flag is separate from the file flag and stays false until it is set.
        Assert.False(status.UploadLog);
        Assert.Equal("http://127.0.0.1:5080/files/1", status.FileUrl);

        LiteDbUtils.SetUploadLogCompleted(identity);
        Assert.True(LiteDbUtils.IsUpload(identity).UploadLog);
        // An unknown identity gives an empty FileName rather than null or an exception.
        Assert.Equal("", LiteDbUtils.IsUpload(TestData.NewDeviceNo() + "_none.mp3").FileName);
    }

    /// <summary>
    /// Only letters and digits pass: empty, blank, hyphenated and null numbers are all rejected.
    /// </summary>
    [Theory]
    [InlineData("A12", true)]
    [InlineData("", false)]
    [InlineData("  ", false)]
    [InlineData("A-12", false)]
    [InlineData(null, false)]
    public void DeviceNumbersAreLettersAndDigits(string deviceNo, bool valid)
    {
        Assert.Equal(valid, LiteDbUtils.IsValidNumber(deviceNo));
    }

    [Fact]
    public void SavedSettingsAreInForceFromTheStartAndAnEditSurvivesRefreshConfig()
    {
        // Clearing first means only the values saved below are in force.
        TestData.ClearSettings();
        try
        {
            LiteDbUtils.SaveUploadType(UploadTypeEnum.ftp);
            LiteDbUtils.SetAutoUpload(false);
            LiteDbUtils.SetUploadCompletedDelete(true);
            LiteDbUtils.SaveFtpUploadConfig("127.0.0.1", 2121, "user1", "pass1", "audio", false, 50);
            LiteDbUtils.SaveNetworkConfig("http://127.0.0.1:5081", "localhost");
            // The host is built after the saves, so startup reads them as the options' starting
            // values.
            using var host = AppStartup.Build([]);
            var options = AppStartup.App.GetRequiredService<CommonSettingsOptions>();

            Assert.Equal("ftp", options.UploadType);
            Assert.False(options.AutoUpload);
            // The saved false holds both on the options and in the database.
            Assert.False(LiteDbUtils.IsAutoUpload());
            Assert.True(options.UploadDelete);
            Assert.Equal(("user1", "pass1", "audio", false, 50), (options.FtpConfig.FtpUser, options.FtpConfig.FtpPass,
                options.FtpConfig.FtpDir, options.FtpConfig.FtpEncryption, options.FtpConfig.UploadRateLinmt));
            Assert.Equal(("http://127.0.0.1:5081", "localhost"), (options.ServerUrl, options.NtpServer));
            // The HTTP endpoint was not saved above, so it keeps its configured value.
            Assert.Equal("http://127.0.0.1:5080/files/", options.HttpConfig.UploadEndpoint);

            // What a settings view typed in and has not saved yet stays in force.
            options.FtpConfig.FtpHost = "localhost";
            // RefreshConfig must not overwrite an edit made on the options object and not yet
            // saved.
            options.RefreshConfig(0);
            Assert.Equal("localhost", options.FtpConfig.FtpHost);
        }
        finally
        {
            TestData.ClearSettings();
        }
    }

    [Fact]
    public void SearchFiltersTheHistoryByDayAndKeyword()
    {
        using var host = AppStartup.Build([]);
        var model = AppStartup.App.GetRequiredService<MainWindowModel>();
        var deviceNo = TestData.NewDeviceNo();
        // A shared connection, as in TestData, so this handle does not lock the file the built
        // host also uses.
        using (var db = new LiteDatabase(new ConnectionString(LiteDbUtils.DbPath) { Connection = ConnectionType.Shared }))
        {
            var col = db.GetCollection<FileInfoModel>("fileInfos", BsonAutoId.ObjectId);
            // Three rows: today and uploaded, yesterday and not uploaded, a week ago and uploaded.
            foreach (var (name, daysAgo, uploaded) in new[] { ("today", 0, true), ("yesterday", 1, false), ("lastweek", 7, true) })
            {
                col.Insert(new FileInfoModel
                {
                    DeviceNo = deviceNo, Filename = $"{deviceNo}_{name}.mp3", Size = 2_000_000, IsUpload = uploaded,
                    CreatedAt = DateTime.Now.AddDays(-daysAgo), UpdatedAt = DateTime.Now
                });
            }
        }

        // Sorting the names makes the comparisons independent of the order the model fills
        // HistoryLogs in.
        string[] Search(string dateType, string text)
        {
            model.Search(dateType, text);
            return model.HistoryLogs.Select(t => t.Filename).Order().ToArray();
        }

        // The device number as keyword keeps rows from other tests out of the results.
        Assert.Equal([$"{deviceNo}_today.mp3"], Search("今天", deviceNo));
        Assert.Equal([$"{deviceNo}_yesterday.mp3"], Search("昨天", deviceNo));
        // The three-day range takes today and yesterday and leaves out the row from seven days
        // ago.
        Assert.Equal([$"{deviceNo}_today.mp3", $"{deviceNo}_yesterday.mp3"], Search("最近3天", deviceNo));
        // A keyword that matches only part of a file name narrows the result to yesterday's row.
        Assert.Equal([$"{deviceNo}_yesterday.mp3"], Search("最近3天", $"{deviceNo}_yes"));
        var row = Assert.Single(model.HistoryLogs);
        // A row saved with IsUpload false shows as Fail.
        Assert.Equal(StatusValueEnum.Fail, row.Status);
        Assert.Contains($"{deviceNo}_yesterday.mp3", row.ToString());
        // 2,000,000 bytes divided by 1,048,576 is about 1.907, shown as 1.91 MB.
        Assert.Contains("1.91 MB", row.ToString());
        Assert.Contains("未上传", row.ToString());
    }
}
