using Evmevik.Application.UploadBadgeOffline.Utils;
using LiteDB;

namespace UploadBadgeOffline.Tests;

/// <summary>
/// The tests share the program's LiteDB file: each uses device numbers of its own, and the saved
/// settings are cleared around the tests that save some.
/// </summary>
internal static class TestData
{
    public static string NewDeviceNo() => "T" + Guid.NewGuid().ToString("N")[..10];

    public static void ClearSettings()
    {
        using var db = new LiteDatabase(new ConnectionString(LiteDbUtils.DbPath) { Connection = ConnectionType.Shared });
        db.DropCollection("settings");
    }

    /// <summary>A new folder with a file of the given name and bytes in it; returns the file's path.</summary>
    public static string NewFile(string name, byte[] content)
    {
        var dir = Directory.CreateTempSubdirectory("badge").FullName;
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, content);
        return path;
    }
}
