using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Service;
using Microsoft.Extensions.Logging;

namespace Evmevik.Application.UploadBadgeOffline.ViewModel;

/// <summary>
/// Updates: a newer package from the server is downloaded to files/update, unpacked into next/
/// beside the main program and run from there; the next program later copies itself over the main
/// folder. The awaits do not come back to the UI thread, which MainWindow blocks while it waits.
/// </summary>
public partial class UpgradeViewModel(ILogger<UpgradeViewModel> logger, CommonSettingsOptions commonSettingsOptions)
    : ObservableObject
{
    private static readonly Assembly Program = typeof(UpgradeViewModel).Assembly;

    [ObservableProperty] private string _latestVersion;
    private string _latestUrl;

    public Version Version => Program.GetName().Version;

    /// <summary>
    /// The main program's folder, also when this one runs from next/.
    /// </summary>
    internal string MainDirectory { get; set; } = IsNextDirectory(AppContext.BaseDirectory)
        ? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."))
        : AppContext.BaseDirectory;

    private string NextDirectory => Path.Combine(MainDirectory, "next");

    private string UpdateDirectory => Path.Combine(MainDirectory, "files", "update");

    private static bool IsNextDirectory(string path) => new DirectoryInfo(path).Name == "next";

    public async Task<bool> CheckUpdate()
    {
        try
        {
            var latest = await BadgeServerApi.Create(commonSettingsOptions.ServerUrl)
                .GetLatestVersionAsync(new CancellationTokenSource(5000).Token).ConfigureAwait(false);
            LatestVersion = latest.Version;
            _latestUrl = latest.Url;
            return System.Version.Parse(latest.Version) > Version;
        }
        catch (Exception ex)
        {
            logger.LogWarning("检查更新失败:{msg}", ex.Message);
            return false;
        }
    }

    public async Task DownloadUpdateAsync()
    {
        Directory.CreateDirectory(UpdateDirectory);
        using var httpClient = new HttpClient { BaseAddress = new Uri(commonSettingsOptions.ServerUrl) };
        var package = await httpClient.GetByteArrayAsync(_latestUrl).ConfigureAwait(false);
        await File.WriteAllBytesAsync(Path.Combine(UpdateDirectory, $"{LatestVersion}.zip"), package)
            .ConfigureAwait(false);
        logger.LogInformation("下载更新包 {version} 完成", LatestVersion);
    }

    /// <summary>
    /// Unpacks every downloaded package, of this run or an earlier one, into next/, oldest first,
    /// and removes it.
    /// </summary>
    public void UnZipUpdate()
    {
        if (!Directory.Exists(UpdateDirectory)) return;
        foreach (var package in Directory.GetFiles(UpdateDirectory, "*.zip").OrderBy(t => t))
        {
            try
            {
                ZipFile.ExtractToDirectory(package, NextDirectory, true);
                File.Delete(package);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "解压更新包 {package} 失败", package);
            }
        }
    }

    public bool IsNextProgram() => IsNextDirectory(AppContext.BaseDirectory);

    /// <summary>
    /// next/ and this program's file name, when that file exists; else empty.
    /// </summary>
    public string GetNextProgram()
    {
        var nextProgram = Path.Combine(NextDirectory, $"{Program.GetName().Name}.exe");
        return File.Exists(nextProgram) ? nextProgram : string.Empty;
    }

    /// <summary>
    /// The program in next/ is of a newer version than this one.
    /// </summary>
    public bool ShouldBeUseNext()
    {
        var nextAssembly = Path.Combine(NextDirectory, $"{Program.GetName().Name}.dll");
        try
        {
            return File.Exists(nextAssembly) && AssemblyName.GetAssemblyName(nextAssembly).Version > Version;
        }
        catch (Exception ex)
        {
            logger.LogWarning("读取新版本失败:{msg}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Copies next/ over the main folder, all but the next program's own logs (App writes them under
    /// logs/ beside the executable and holds today's file open).
    /// </summary>
    public void OverrideMainProgramFile()
    {
        foreach (var file in Directory.GetFiles(NextDirectory, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(NextDirectory, file);
            if (relativePath.StartsWith($"logs{Path.DirectorySeparatorChar}")) continue;
            var target = Path.Combine(MainDirectory, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }

        logger.LogInformation("已用新版本覆盖主程序");
    }

    /// <summary>
    /// Starts this program again (restart) or the next program, with the same arguments, then shuts
    /// this one down.
    /// </summary>
    public void RestartApplication(bool restart)
    {
        var program = restart ? Environment.ProcessPath : GetNextProgram();
        Process.Start(new ProcessStartInfo(program!, Environment.GetCommandLineArgs().Skip(1))
        {
            WorkingDirectory = MainDirectory
        });
        App.Current.Dispatcher.Invoke(() => App.Current.Shutdown());
    }
}
