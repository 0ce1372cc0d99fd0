using System.IO.Compression;
using System.Reflection;
using System.Reflection.Emit;
using Evmevik.Application.UploadBadgeOffline;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Microsoft.Extensions.DependencyInjection;

namespace UploadBadgeOffline.Tests;

/// <summary>
/// Updates against the stand-in server; this build is version 1.0.0.
/// </summary>
[Collection("server")]
public class UpgradeTests(ServerFixture server)
{
    /// <summary>An empty assembly named like the program, of the given version.</summary>
    private static byte[] ProgramOfVersion(string version)
    {
        // ShouldBeUseNext reads the version of next's UploadBadgeOffline.dll, so the package
        // carries a real assembly of that name and version.
        var builder = new PersistedAssemblyBuilder(
            new AssemblyName("UploadBadgeOffline") { Version = Version.Parse(version) }, typeof(object).Assembly);
        builder.DefineDynamicModule("UploadBadgeOffline");
        using var stream = new MemoryStream();
        builder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The package is named by its version; the server offers it from the updates folder.
    /// </summary>
    private void PutPackage(string version, Dictionary<string, byte[]> files)
    {
        var updates = Directory.CreateDirectory(Path.Combine(server.DataDir, "updates")).FullName;
        using var zip = ZipFile.Open(Path.Combine(updates, $"{version}.zip"), ZipArchiveMode.Create);
        foreach (var (name, content) in files)
        {
            using var entry = zip.CreateEntry(name).Open();
            entry.Write(content);
        }
    }

    [Fact]
    public async Task ANewerVersionIsDownloadedUnpackedIntoNextAndCopiedOverTheMainFolderButItsLogs()
    {
        using var host = AppStartup.Build([]);
        var upgrade = AppStartup.App.GetRequiredService<UpgradeViewModel>();
        // A temporary main folder, so overwriting never touches the test run's own files.
        upgrade.MainDirectory = Directory.CreateTempSubdirectory("main").FullName;
        var next = Path.Combine(upgrade.MainDirectory, "next");
        File.WriteAllText(Path.Combine(upgrade.MainDirectory, "UploadBadgeOffline.exe"), "old");
        try
        {
            // 0.9.0 and 1.0.0 are not newer than this build's 1.0.0, so neither is offered.
            PutPackage("0.9.0", []);
            Assert.False(await upgrade.CheckUpdate());
            PutPackage("1.0.0", []);
            Assert.False(await upgrade.CheckUpdate());
            PutPackage("1.1.0", new()
            {
                ["UploadBadgeOffline.exe"] = "new"u8.ToArray(),
                ["UploadBadgeOffline.dll"] = ProgramOfVersion("1.1.0.0"),
                ["lib/readme.txt"] = "lib"u8.ToArray()
            });
            Assert.True(await upgrade.CheckUpdate());
            Assert.Equal("1.1.0", upgrade.LatestVersion);
            // Nothing is unpacked yet, so there is no next program.
            Assert.Equal("", upgrade.GetNextProgram());

            await upgrade.DownloadUpdateAsync();
            upgrade.UnZipUpdate();

            // The downloaded package is removed after unpacking.
            Assert.Empty(Directory.GetFiles(Path.Combine(upgrade.MainDirectory, "files", "update")));
            Assert.Equal("lib", File.ReadAllText(Path.Combine(next, "lib", "readme.txt")));
            Assert.Equal(Path.Combine(next, "UploadBadgeOffline.exe"), upgrade.GetNextProgram());
            Assert.True(upgrade.ShouldBeUseNext());
            // This process runs from the main folder, not from next.
            Assert.False(upgrade.IsNextProgram());

            // Logs written by next must not be copied into the main folder.
            Directory.CreateDirectory(Path.Combine(next, "logs"));
            File.WriteAllText(Path.Combine(next, "logs", "log-20260801.txt"), "next's log");
            upgrade.OverrideMainProgramFile();
            Assert.Equal("new", File.ReadAllText(Path.Combine(upgrade.MainDirectory, "UploadBadgeOffline.exe")));
            Assert.Equal("lib", File.ReadAllText(Path.Combine(upgrade.MainDirectory, "lib", "readme.txt")));
            Assert.False(Directory.Exists(Path.Combine(upgrade.MainDirectory, "logs")));

            // With next back at 1.0.0, not newer than this build, next is no longer preferred.
            File.WriteAllBytes(Path.Combine(next, "UploadBadgeOffline.dll"), ProgramOfVersion("1.0.0.0"));
            Assert.False(upgrade.ShouldBeUseNext());
        }
        finally
        {
            // Packages are removed so that other tests see no update.
            Directory.Delete(Path.Combine(server.DataDir, "updates"), true);
        }
    }
}
