using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Evmevik.Application.UploadBadgeOffline.Dto;
using Refit;

namespace Evmevik.Application.UploadBadgeOffline.Service;

/// <summary>
/// The company server's API.
/// </summary>
public interface IBadgeServerApi
{
    [Get("/api/devices/{deviceNo}")]
    Task<CheckDeviceOutput> GetDeviceAsync(string deviceNo, CancellationToken cancellationToken);

    [Post("/api/files")]
    Task CreateUploadFileAsync([Body] object input, CancellationToken cancellationToken);

    [Post("/api/files/logs")]
    Task CreateUploadFileLogAsync([Body] object input, CancellationToken cancellationToken);

    [Post("/api/client-logs")]
    Task CreateClientLogAsync([Body] ClientLogInput input, CancellationToken cancellationToken);

    /// <summary>
    /// The company's settings as JSON, in the shape of appsettings.json.
    /// </summary>
    [Get("/api/configs/{company}")]
    Task<string> GetConfigAsync(string company, CancellationToken cancellationToken);

    [Get("/api/upgrade/latest")]
    Task<UpgradeOutput> GetLatestVersionAsync(CancellationToken cancellationToken);
}

public static class BadgeServerApi
{
    private static readonly HttpMessageHandler Handler = new SocketsHttpHandler();

    /// <summary>
    /// A client for the server address in force, so a changed ServerUrl applies at the next call.
    /// </summary>
    public static IBadgeServerApi Create(string serverUrl) =>
        RestService.For<IBadgeServerApi>(new HttpClient(Handler, false) { BaseAddress = new Uri(serverUrl) });
}

public class CheckDeviceOutput
{
    public bool Enable { get; set; }
}

public class UpgradeOutput
{
    public string Version { get; set; }

    public string Url { get; set; }
}
