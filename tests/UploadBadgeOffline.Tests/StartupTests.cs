/*
 * Checks that AppStartup.Build registers what the main window resolves, and that UsbJob runs a
 * task no sooner than its delay and drops a task still waiting when it is disposed.
 */
using Evmevik.Application.UploadBadgeOffline;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.ValueObjects;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace UploadBadgeOffline.Tests;

public class StartupTests
{
    [Fact]
    public void TheContainerResolvesWhatTheWindowResolves()
    {
        // The "-d" argument passed here must come back through StartupInfo.Args.
        using var host = AppStartup.Build(["-d"]);
        var app = AppStartup.App;

        var model = app.GetRequiredService<MainWindowModel>();
        // Two resolves give the same instance, so the model is shared.
        Assert.Same(model, app.GetRequiredService<MainWindowModel>());
        Assert.Equal("RECORD", model.UsbOptions.UsbBasePath);
        Assert.NotNull(app.GetRequiredService<UpgradeViewModel>().Version);
        Assert.NotNull(app.GetRequiredService<UsbJob>());
        Assert.NotNull(app.GetRequiredService<IUploadService>());
        Assert.NotNull(app.GetRequiredService<RemoteLogStore>());
        // One provider for each upload type; Order sorts them by the enum's values.
        Assert.Equal([UploadTypeEnum.http, UploadTypeEnum.oss, UploadTypeEnum.ftp],
            app.GetServices<IUploadProvider>().Select(t => t.UploadType).Order());
        Assert.Contains("-d", app.GetRequiredService<StartupInfo>().Args);
    }

    [Fact]
    public void UsbJobRunsATaskAfterItsDelayAndDisposeDropsAWaitingOne()
    {
        // Built directly with a null logger, without the host.
        var job = new UsbJob(NullLogger<UsbJob>.Instance);
        var ran = new ManualResetEventSlim();
        var dropped = false;
        var started = DateTime.Now;
        job.AddTask(ran.Set, TimeSpan.FromMilliseconds(300));
        job.Start();

        Assert.True(ran.Wait(TimeSpan.FromSeconds(5)));
        // The delay is a lower bound: the task must not run before 300 ms have passed.
        Assert.True(DateTime.Now - started >= TimeSpan.FromMilliseconds(300));
        job.AddTask(() => dropped = true, TimeSpan.FromMilliseconds(300));
        // Disposing before the second delay ends must drop that task; the one-second sleep gives
        // it time to run if it were not dropped.
        job.Dispose();
        Thread.Sleep(1000);
        Assert.False(dropped);
    }
}
