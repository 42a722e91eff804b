// Stands in for the file store https://rest.s3for.me that HandyScriptUploader puts CSVs into: PUT checks the
// "AWS key:signature" header (HMAC-SHA1 over the S3 string to sign) and keeps the body for the Handy cloud.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace GarreTra.Stubs.Servers;

internal sealed class FileStore(ServersData data)
{
    private readonly ConcurrentDictionary<string, byte[]> files = new();

    /// <summary>The stored files by path, "/{bucket}/{key}".</summary>
    public IReadOnlyDictionary<string, byte[]> Files => files;

    public byte[]? Get(string path) => files.TryGetValue(path, out var body) ? body : null;

    public async Task<IResult> PutAsync(HttpRequest request)
    {
        var path = request.Path.Value ?? "/";
        var auth = request.Headers.Authorization.ToString();
        var amzHeaders = string.Concat(request.Headers
            .Where(h => h.Key.StartsWith("x-amz-", StringComparison.OrdinalIgnoreCase))
            .OrderBy(h => h.Key.ToLowerInvariant(), StringComparer.Ordinal)
            .Select(h => $"{h.Key.ToLowerInvariant()}:{h.Value}\n"));
        var toSign = $"{request.Method}\n{request.Headers.ContentMD5}\n{request.Headers.ContentType}\n{request.Headers.Date}\n{amzHeaders}{path}";
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(data.Store.Secret));
        var expected = $"AWS {data.Store.AccessKey}:{Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)))}";
        if (auth != expected)
            return Results.Text("<Error><Code>SignatureDoesNotMatch</Code><Message>The request signature does not match.</Message></Error>",
                "application/xml", statusCode: 403);

        using var body = new MemoryStream();
        await request.Body.CopyToAsync(body);
        files[path] = body.ToArray();
        return Results.Ok();
    }
}
