/*
 * Runs the WPF program's lifetime: on start it opens a daily rolling log file under logs beside
 * the executable, builds and starts the host, then shows the main window; on exit it tears these
 * down in reverse.
 */
using System;
using System.IO;
using System.Windows;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Evmevik.Application.UploadBadgeOffline;

public partial class App : System.Windows.Application
{
    private IHost _host;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", "log-.txt"), rollingInterval: RollingInterval.Day)
            .CreateLogger();
        _host = AppStartup.Build(e.Args);
        _host.Start();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The view model is disposed before the host stops; the null check covers an exit that
        // happens before Build has set the provider.
        AppStartup.App?.GetRequiredService<MainWindowModel>().Dispose();
        _host?.StopAsync().GetAwaiter().GetResult();
        _host?.Dispose();
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
