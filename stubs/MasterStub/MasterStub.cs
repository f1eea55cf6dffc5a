// STAND-IN for the provider's master server (control and licence server). Not the real server:
// it is a licence server stand-in, so it refuses every request that carries an access key and every
// trial request, with the 403 { reason, message } reply the client parses. It serves the update
// manifest and file named on its command line and accepts the disconnect notice.
// Usage: MasterStub --port 5080 [--manifest latest.json] [--file update.bin]
using System.Net;
using System.Text;
using System.Text.Json;

namespace CyroLin.Stubs;

public sealed class MasterStub : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _manifestPath;
    private readonly string? _filePath;

    public MasterStub(int port, string? manifestPath = null, string? filePath = null)
    {
        _manifestPath = manifestPath;
        _filePath = filePath;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        int port = int.Parse(Arg("--port") ?? "5080");
        using var stub = new MasterStub(port, Arg("--manifest"), Arg("--file"));
        Console.WriteLine($"Master stand-in on http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            try { await HandleAsync(context); }
            catch { }
            finally { context.Response.Close(); }
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        // The body is read in full so that the client's upload completes before the reply.
        using (var body = new StreamReader(request.InputStream)) await body.ReadToEndAsync();

        if (path == "/api/client/disconnect")
            await ReplyAsync(context, 200, new { ok = true });
        else if (path.StartsWith("/api/client/trial/"))
            await ReplyAsync(context, 403, new { reason = "trial_unavailable", message = "Trial is not available for this device." });
        else if (request.Headers["X-Access-Key"] is not null || path.StartsWith("/api/"))
            await ReplyAsync(context, 403, new { reason = "invalid_key", message = "Access key is not valid." });
        else if (path == "/updates/latest.json" && _manifestPath is not null)
            await ReplyBytesAsync(context, "application/json", await File.ReadAllBytesAsync(_manifestPath));
        else if (_filePath is not null && path == "/updates/" + Path.GetFileName(_filePath))
            await ReplyBytesAsync(context, "application/octet-stream", await File.ReadAllBytesAsync(_filePath));
        else
            await ReplyAsync(context, 404, new { reason = "not_found", message = "Not found." });
    }

    private static Task ReplyAsync(HttpListenerContext context, int status, object body)
    {
        context.Response.StatusCode = status;
        return ReplyBytesAsync(context, "application/json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body)));
    }

    private static async Task ReplyBytesAsync(HttpListenerContext context, string type, byte[] bytes)
    {
        context.Response.ContentType = type;
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    public void Dispose() => _listener.Close();
}
