// Stand-in for BirdMessenger (not served by any registry here): a tus 1.0 client that creates an
// upload (POST), reads its offset (HEAD) and sends the rest of the file (PATCH), nothing more.
using System.Text;

namespace BirdMessenger;

public class TusClient(HttpClient httpClient, int chunkSize = 1024 * 1024)
{
    private const string TusVersion = "1.0.0";

    /// <summary>Creates an upload of the given length and returns its URL (the Location header).</summary>
    public async Task<Uri> CreateAsync(Uri endpoint, long uploadLength, IDictionary<string, string> metadata,
        CancellationToken cancellationToken)
    {
        using var request = NewRequest(HttpMethod.Post, endpoint);
        request.Headers.Add("Upload-Length", uploadLength.ToString());
        request.Headers.Add("Upload-Metadata", string.Join(",", metadata.Select(t =>
            $"{t.Key} {Convert.ToBase64String(Encoding.UTF8.GetBytes(t.Value))}")));
        request.Content = new ByteArrayContent([]);
        using var response = await SendAsync(request, cancellationToken);
        var location = response.Headers.Location ??
                       throw new HttpRequestException($"tus POST {endpoint} answered without a Location");
        return location.IsAbsoluteUri ? location : new Uri(endpoint, location);
    }

    /// <summary>How many bytes of the upload the server holds.</summary>
    public async Task<long> GetOffsetAsync(Uri fileUrl, CancellationToken cancellationToken)
    {
        using var request = NewRequest(HttpMethod.Head, fileUrl);
        using var response = await SendAsync(request, cancellationToken);
        return ReadOffset(response);
    }

    /// <summary>Sends the stream from offset to its end in chunks; progress gets the bytes held so far.</summary>
    public async Task PatchAsync(Uri fileUrl, Stream stream, long offset, Action<long> progress,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[chunkSize];
        stream.Seek(offset, SeekOrigin.Begin);
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            using var request = NewRequest(HttpMethod.Patch, fileUrl);
            request.Headers.Add("Upload-Offset", offset.ToString());
            request.Content = new ByteArrayContent(buffer, 0, read);
            request.Content.Headers.ContentType = new("application/offset+octet-stream");
            using var response = await SendAsync(request, cancellationToken);
            offset = ReadOffset(response);
            progress(offset);
        }
    }

    private static HttpRequestMessage NewRequest(HttpMethod method, Uri uri)
    {
        var request = new HttpRequestMessage(method, uri);
        request.Headers.Add("Tus-Resumable", TusVersion);
        return request;
    }

    /// <summary>A refused request throws with the status code in brackets, e.g. "(404)".</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await httpClient.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode) return response;
        response.Dispose();
        throw new HttpRequestException(
            $"tus {request.Method} {request.RequestUri} failed ({(int)response.StatusCode})", null, response.StatusCode);
    }

    private static long ReadOffset(HttpResponseMessage response) =>
        response.Headers.TryGetValues("Upload-Offset", out var values) ? long.Parse(values.First()) : 0;
}
