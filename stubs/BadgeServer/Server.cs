// Stand-in for the company server (which cannot be had here). Everything it answers comes from the
// data folder given by --data: DIR/devices.json (registered badge numbers), DIR/configs/{company}.json,
// DIR/updates/{version}.zip, and what it stores itself (records, uploads, FTP files).
using System.Text.Json;

namespace BadgeServer;

public static class Server
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Configuration.AddJsonFile("badgeserver.json", optional: false).AddCommandLine(args);
        builder.WebHost.UseUrls(builder.Configuration["Urls"]!);
        var data = Directory.CreateDirectory(builder.Configuration["data"] ?? "data").FullName;
        builder.Services.AddFtp(builder.Configuration.GetSection("Ftp"), Path.Combine(data, "ftp"));
        builder.Services.AddHostedService<NtpService>();

        var app = builder.Build();
        MapApi(app, data);
        UploadEnds.Map(app, data);
        return app;
    }

    private static void MapApi(WebApplication app, string data)
    {
        app.MapGet("/api/devices/{deviceNo}", (string deviceNo) =>
        {
            var devicesFile = Path.Combine(data, "devices.json");
            var devices = File.Exists(devicesFile)
                ? JsonSerializer.Deserialize<string[]>(File.ReadAllText(devicesFile)) ?? []
                : [];
            return new { enable = devices.Contains(deviceNo) };
        });

        foreach (var (route, store) in new[] { ("/api/files", "files"), ("/api/files/logs", "file-logs"), ("/api/client-logs", "client-logs") })
        {
            var storeFile = Path.Combine(data, $"{store}.jsonl");
            app.MapPost(route, (JsonElement record) =>
            {
                lock (storeFile) File.AppendAllLines(storeFile, [record.GetRawText()]);
                return Results.Created();
            });
            app.MapGet(route, () =>
            {
                lock (storeFile)
                {
                    var lines = File.Exists(storeFile) ? File.ReadAllLines(storeFile) : [];
                    return Results.Text($"[{string.Join(",", lines)}]", "application/json");
                }
            });
        }

        app.MapGet("/api/configs/{company}", (string company) =>
        {
            var configFile = Path.Combine(data, "configs", $"{company}.json");
            return File.Exists(configFile) ? Results.Text(File.ReadAllText(configFile), "application/json") : Results.NotFound();
        });

        var updates = Path.Combine(data, "updates");
        app.MapGet("/api/upgrade/latest", () =>
        {
            var latest = (Directory.Exists(updates) ? Directory.GetFiles(updates, "*.zip") : [])
                .Select(Path.GetFileNameWithoutExtension)
                .Where(t => Version.TryParse(t, out _))
                .MaxBy(t => Version.Parse(t!));
            return latest == null ? Results.NotFound() : Results.Ok(new { version = latest, url = $"/updates/{latest}.zip" });
        });
        app.MapGet("/updates/{name}", (string name) =>
        {
            var package = Path.Combine(updates, Path.GetFileName(name));
            return File.Exists(package) ? Results.File(package, "application/zip") : Results.NotFound();
        });
    }
}
