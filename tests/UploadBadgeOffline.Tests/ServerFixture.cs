using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace UploadBadgeOffline.Tests;

/// <summary>
/// The stand-in company server, in-process on the addresses appsettings.json names, with badge
/// A12 registered.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication _server;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("badgeserver").FullName;

    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://127.0.0.1:5080") };

    public async Task InitializeAsync()
    {
        File.WriteAllText(Path.Combine(DataDir, "devices.json"), "[\"A12\"]");
        _server = BadgeServer.Server.Create(["--data", DataDir]);
        await _server.StartAsync();
    }

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>What the server stored at a record endpoint, such as /api/files.</summary>
    public Task<JsonElement[]> ListAsync(string route) => Http.GetFromJsonAsync<JsonElement[]>(route);
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;
