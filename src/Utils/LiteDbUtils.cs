using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Dto.LiteDbDtos;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using LiteDB;

namespace Evmevik.Application.UploadBadgeOffline.Utils;

/// <summary>
/// The record of every recording (collection "fileInfos") and the locally saved settings
/// (collection "settings", one document a configuration key), in files/upload.db.
/// </summary>
public static class LiteDbUtils
{
    public static readonly string DbPath;

    /// <summary>
    /// The same folder as LocalConfigUtils's config.db, so a program running from "next" shares it
    /// with the main program.
    /// </summary>
    static LiteDbUtils()
    {
        var currentDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        var dbDir = Path.Combine(Environment.CurrentDirectory, "files");
        if (currentDir.Name == "next" && currentDir.Parent != null)
        {
            dbDir = Path.Combine(currentDir.Parent.FullName, "files");
        }

        if (!Directory.Exists(dbDir)) Directory.CreateDirectory(dbDir);
        DbPath = Path.Combine(dbDir, "upload.db");
    }

    private static LiteDatabase Open() => new(new ConnectionString(DbPath) { Connection = ConnectionType.Shared });

    private static ILiteCollection<FileInfoModel> FileInfos(LiteDatabase db) =>
        db.GetCollection<FileInfoModel>("fileInfos", BsonAutoId.ObjectId);

    /// <summary>
    /// A badge file and its cache copy share one identity: "{deviceNo}_{file name}", unless the
    /// name already starts with "{deviceNo}_".
    /// </summary>
    public static string HandleFilename(string deviceNo, string path)
    {
        var filename = Path.GetFileName(path);
        return filename.StartsWith($"{deviceNo}_") ? filename : $"{deviceNo}_{filename}";
    }

    /// <summary>
    /// Registers the file once per identity and returns the identity.
    /// </summary>
    public static string Add(string path, string deviceNo)
    {
        var identity = HandleFilename(deviceNo, path);
        using var db = Open();
        var col = FileInfos(db);
        if (col.Exists(t => t.Filename == identity)) return identity;
        var fileInfo = new FileInfo(path);
        col.EnsureIndex(t => t.Filename, true);
        col.Insert(new FileInfoModel
        {
            DeviceNo = deviceNo,
            Filename = identity,
            FilePath = path,
            Size = fileInfo.Exists ? fileInfo.Length : 0,
            FileCreatedAt = fileInfo.Exists ? fileInfo.CreationTime : DateTime.Now,
            CreatedAt = DateTime.Now,
            UpdatedAt = DateTime.Now
        });
        return identity;
    }

    /// <summary>
    /// Looks the record up by the file name of an identity or a cache path.
    /// </summary>
    public static UploadStatus IsUpload(string identityOrPath) => GetStatus(Path.GetFileName(identityOrPath));

    public static UploadStatus IsUpload(string path, string deviceNo) => GetStatus(HandleFilename(deviceNo, path));

    private static UploadStatus GetStatus(string identity)
    {
        var model = Find(identity);
        return new UploadStatus
        {
            UploadFile = model?.IsUpload ?? false,
            UploadLog = model?.IsUploadLog ?? false,
            FileUrl = model?.FileUrl,
            FileName = model?.FilePath ?? string.Empty
        };
    }

    public static void SetUploadCompleted(string path, string fileUrl) => Update(Path.GetFileName(path), t =>
    {
        t.IsUpload = true;
        t.FileUrl = fileUrl;
    });

    /// <summary>
    /// Marks that the server holds the upload record of the file.
    /// </summary>
    public static void SetUploadLogCompleted(string identity) => Update(identity, t => t.IsUploadLog = true);

    public static void SetRenewalUrl(string path, string url) => Update(Path.GetFileName(path), t => t.RenewalUrl = url);

    public static string GetRenewalUrl(string path) => Find(Path.GetFileName(path))?.RenewalUrl;

    private static FileInfoModel Find(string identity)
    {
        using var db = Open();
        return FileInfos(db).FindOne(t => t.Filename == identity);
    }

    private static void Update(string identity, Action<FileInfoModel> change)
    {
        using var db = Open();
        var col = FileInfos(db);
        var model = col.FindOne(t => t.Filename == identity);
        if (model == null) return;
        change(model);
        model.UpdatedAt = DateTime.Now;
        col.Update(model);
    }

    /// <summary>
    /// A device number is not blank and holds letters and digits only.
    /// </summary>
    public static bool IsValidNumber(string deviceNo) =>
        !string.IsNullOrWhiteSpace(deviceNo) && deviceNo.All(char.IsLetterOrDigit);

    public static void SetAutoUpload(bool autoUpload) => SaveSettings(("AutoUpload", autoUpload.ToString()));

    /// <summary>
    /// The AutoUpload in force: saved locally, or from the company's config.
    /// </summary>
    public static bool IsAutoUpload() => AppStartup.App.GetRequiredService<CommonSettingsOptions>().AutoUpload;

    public static void SetUploadType(UploadTypeEnum uploadType) => SaveSettings(("UploadType", uploadType.ToString()));

    public static void SaveUploadType(UploadTypeEnum uploadType) => SetUploadType(uploadType);

    public static void SetUploadCompletedDelete(bool uploadDelete) => SaveSettings(("UploadDelete", uploadDelete.ToString()));

    public static void SaveOssUploadConfig(string accessKeyId, string accessKeySecret, string endpoint, string bucketName,
        string region, string ossType) => SaveSettings(
        ("OssConfig:AccessKeyId", accessKeyId), ("OssConfig:AccessKeySecret", accessKeySecret),
        ("OssConfig:OssEndpoint", endpoint), ("OssConfig:OssBucketName", bucketName),
        ("OssConfig:Region", region), ("OssConfig:OssType", ossType));

    public static void SaveHttpUploadConfig(string uploadEndpoint) => SaveSettings(("HttpConfig:UploadEndpoint", uploadEndpoint));

    public static void SaveFtpUploadConfig(string host, int port, string user, string pass, string dir, bool encryption,
        int uploadRateLimit) => SaveSettings(
        ("FtpConfig:FtpHost", host), ("FtpConfig:FtpPort", port.ToString()), ("FtpConfig:FtpUser", user),
        ("FtpConfig:FtpPass", pass), ("FtpConfig:FtpDir", dir), ("FtpConfig:FtpEncryption", encryption.ToString()),
        ("FtpConfig:UploadRateLinmt", uploadRateLimit.ToString()));

    public static void SaveNetworkConfig(string serverUrl, string ntpServer) =>
        SaveSettings(("ServerUrl", serverUrl), ("NtpServer", ntpServer));

    /// <summary>
    /// The saved settings by configuration key, as the start lays them over appsettings.json.
    /// </summary>
    public static Dictionary<string, string> GetLocalSettings()
    {
        using var db = Open();
        return db.GetCollection("settings").FindAll().ToDictionary(t => t["_id"].AsString, t => t["Value"].AsString);
    }

    private static void SaveSettings(params (string Key, string Value)[] settings)
    {
        using var db = Open();
        var col = db.GetCollection("settings");
        foreach (var (key, value) in settings)
        {
            col.Upsert(new BsonDocument { ["_id"] = key, ["Value"] = value });
        }
    }
}

public class UploadStatus
{
    public bool UploadFile { get; set; }

    public bool UploadLog { get; set; }

    public string FileUrl { get; set; }

    /// <summary>
    /// The path the file was first registered under; empty when there is no record.
    /// </summary>
    public string FileName { get; set; }
}
