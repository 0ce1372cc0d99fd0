/*
 * Builds the host of the program's singletons: logs go to Serilog, the Usb section binds to
 * UsbOptions, and the settings object is made from appsettings.json with the locally saved
 * settings over it. Build then publishes the provider and refreshes the settings from the server
 * before returning the host.
 */
using System;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Evmevik.Application.UploadBadgeOffline.Options;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Evmevik.Application.UploadBadgeOffline;

/// <summary>
/// The composition of the program, from appsettings.json beside the executable.
/// </summary>
public static class AppStartup
{
    /// <summary>
    /// Set by Build and null until then, so static callers such as LiteDbUtils.IsAutoUpload need
    /// Build to have run first.
    /// </summary>
    public static IServiceProvider App { get; private set; }

    public static IHost Build(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Logging.ClearProviders().AddSerilog();
        var services = builder.Services;
        services.Configure<UsbOptions>(builder.Configuration.GetSection("Usb"));
        // The settings in force: the locally saved ones laid over appsettings.json, once.
        services.AddSingleton(new ConfigurationBuilder().AddConfiguration(builder.Configuration)
            .AddInMemoryCollection(LiteDbUtils.GetLocalSettings()).Build().Get<CommonSettingsOptions>());
        services.AddSingleton<MainWindowModel>();
        services.AddSingleton<UpgradeViewModel>();
        services.AddSingleton<UsbJob>();
        services.AddSingleton<RemoteLogStore>();
        services.AddHostedService(sp => sp.GetRequiredService<RemoteLogStore>());
        services.AddSingleton<IUploadService, UploadService>();
        services.AddSingleton<IUploadProvider, HttpUploadProvider>();
        services.AddSingleton<IUploadProvider, OssUploadProvider>();
        services.AddSingleton<IUploadProvider, FtpUploadProvider>();
        services.AddSingleton(new StartupInfo { Args = args });
        var host = builder.Build();
        App = host.Services;
        // This runs synchronously inside Build, so startup waits up to five seconds when the
        // server is slow or unreachable; a failure leaves the local settings in force.
        App.GetRequiredService<CommonSettingsOptions>().RefreshConfig(5000);
        return host;
    }
}
