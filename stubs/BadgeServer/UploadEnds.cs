// Stand-in for the company's upload ends: a tus 1.0 server at /files/ and an S3-style object store
// at /{bucket}/{key}, both keeping the bytes under the data folder.
namespace BadgeServer;

public static class UploadEnds
{
    public static void Map(WebApplication app, string data)
    {
        var tus = Directory.CreateDirectory(Path.Combine(data, "tus")).FullName;
        string UploadFile(string id) => Path.Combine(tus, Path.GetFileName(id));
        string LengthFile(string id) => UploadFile(id) + ".length";

        app.MapPost("/files/", (HttpContext context) =>
        {
            if (!long.TryParse(context.Request.Headers["Upload-Length"], out var length)) return Results.BadRequest();
            var id = Guid.NewGuid().ToString("N");
            File.WriteAllBytes(UploadFile(id), []);
            File.WriteAllText(LengthFile(id), length.ToString());
            context.Response.Headers["Tus-Resumable"] = "1.0.0";
            return Results.Created($"/files/{id}", null);
        });
        app.MapMethods("/files/{id}", ["HEAD"], (string id, HttpContext context) =>
        {
            if (!File.Exists(LengthFile(id))) return Results.NotFound();
            context.Response.Headers["Tus-Resumable"] = "1.0.0";
            context.Response.Headers["Upload-Offset"] = new FileInfo(UploadFile(id)).Length.ToString();
            context.Response.Headers["Upload-Length"] = File.ReadAllText(LengthFile(id));
            context.Response.Headers.CacheControl = "no-store";
            return Results.Ok();
        });
        // No Tus-Resumable or Content-Type check is made here, while a full tus 1.0 server answers
        // 412 to an unsupported Tus-Resumable version and should answer 415 to a PATCH of another
        // content type.
        app.MapMethods("/files/{id}", ["PATCH"], async (string id, HttpContext context) =>
        {
            if (!File.Exists(LengthFile(id))) return Results.NotFound();
            var file = new FileInfo(UploadFile(id));
            // Bytes are only taken at the offset the server holds, so nothing is written twice.
            if (context.Request.Headers["Upload-Offset"] != file.Length.ToString()) return Results.Conflict();
            await using (var stream = file.Open(FileMode.Append))
            {
                await context.Request.Body.CopyToAsync(stream);
            }

            context.Response.Headers["Tus-Resumable"] = "1.0.0";
            context.Response.Headers["Upload-Offset"] = new FileInfo(file.FullName).Length.ToString();
            return Results.NoContent();
        });
        app.MapGet("/files/{id}", (string id) =>
            File.Exists(LengthFile(id)) ? Results.File(UploadFile(id), "application/octet-stream") : Results.NotFound());

        var oss = Path.Combine(data, "oss");
        string ObjectFile(string bucket, string key) =>
            Path.Combine(oss, Path.GetFileName(bucket), Path.Combine(key.Split('/').Select(Path.GetFileName).ToArray()!));
        // No signature is checked, unlike S3 and Aliyun OSS, which refuse unsigned writes to a
        // private bucket.
        app.MapPut("/{bucket}/{**key}", async (string bucket, string key, HttpContext context) =>
        {
            var file = ObjectFile(bucket, key);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await using (var stream = File.Create(file))
            {
                await context.Request.Body.CopyToAsync(stream);
            }

            return Results.Ok();
        });
        app.MapGet("/{bucket}/{**key}", (string bucket, string key) =>
        {
            var file = ObjectFile(bucket, key);
            return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
        });
    }
}
