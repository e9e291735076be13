// Stands in for every web host the launcher reaches: serves each host under
// http://127.0.0.1:<port>/<host>/..., the files generated at start and the sign-in exchanges.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ObraBex.StandIns;

/// <summary>The files every host serves, with their digests, and the HTTP listener over them.</summary>
public sealed class Site : IDisposable
{
    private readonly Dictionary<string, (byte[] Body, string Type)> _files = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Func<HttpListenerRequest, JsonNode?, (int Status, JsonNode? Body)>> _handlers = new(StringComparer.Ordinal);
    private readonly HttpListener _listener = new();

    /// <summary>Adds a file at <c>https://host/path</c> and returns its address there.</summary>
    public string Add(string host, string path, byte[] body, string type = "application/octet-stream")
    {
        _files[host + path] = (body, type);
        return $"https://{host}{path}";
    }

    public string Add(string host, string path, string text, string type = "application/json") =>
        Add(host, path, Encoding.UTF8.GetBytes(text), type);

    /// <summary>Answers a request with JSON computed from its body (or null for a GET).</summary>
    public void Handle(string host, string path, Func<HttpListenerRequest, JsonNode?, (int Status, JsonNode? Body)> handler) =>
        _handlers[host + path] = handler;

    public static string Sha1(byte[] data) => Convert.ToHexStringLower(SHA1.HashData(data));

    public static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>A zip archive (a jar) holding the named entries.</summary>
    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        return memory.ToArray();
    }

    public void Start(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            // "/piston-meta.mojang.com/mc/..." names the host, then its path.
            var key = context.Request.Url!.AbsolutePath.TrimStart('/');
            if (_handlers.TryGetValue(key, out var handler))
            {
                JsonNode? body = null;
                if (context.Request.HasEntityBody)
                {
                    using var reader = new StreamReader(context.Request.InputStream);
                    body = JsonNode.Parse(reader.ReadToEnd());
                }

                var (status, answer) = handler(context.Request, body);
                Write(response, status, answer is null ? [] : Encoding.UTF8.GetBytes(answer.ToJsonString()), "application/json");
            }
            else if (_files.TryGetValue(key, out var file))
            {
                WriteFile(context.Request, response, file.Body, file.Type);
            }
            else
            {
                Write(response, 404, Encoding.UTF8.GetBytes("not found"), "text/plain");
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or System.Text.Json.JsonException)
        {
            response.Abort();
        }
    }

    /// <summary>The whole file, or from the start of a <c>Range: bytes=N-</c> request.</summary>
    private static void WriteFile(HttpListenerRequest request, HttpListenerResponse response, byte[] body, string type)
    {
        var range = request.Headers["Range"];
        if (range is not null && range.StartsWith("bytes=", StringComparison.Ordinal) && range.EndsWith('-')
            && long.TryParse(range[6..^1], out var from))
        {
            if (from >= body.Length)
            {
                Write(response, 416, [], type);
                return;
            }

            response.Headers["Content-Range"] = $"bytes {from}-{body.Length - 1}/{body.Length}";
            Write(response, 206, body[(int)from..], type);
            return;
        }

        Write(response, 200, body, type);
    }

    private static void Write(HttpListenerResponse response, int status, byte[] body, string type)
    {
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
        response.Close();
    }

    public void Dispose() => _listener.Close();
}
