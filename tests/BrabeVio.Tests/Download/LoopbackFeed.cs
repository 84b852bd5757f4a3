using System.Net;
using System.Net.Sockets;

namespace BrabeVio.Tests.Download;

/// <summary>
/// A download feed on 127.0.0.1 that the tests start: serves bodies by path, honours
/// "Range: bytes=N-" with a 206, and can refuse a path with given status codes first.
/// </summary>
internal sealed class LoopbackFeed : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _bodies = new();
    private readonly Dictionary<string, Queue<HttpStatusCode>> _refusals = new();

    public Uri BaseUri { get; }

    /// <summary>Every request in order: its path and its Range header.</summary>
    public List<(string Path, string? Range)> Requests { get; } = new();

    public LoopbackFeed()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url(string path) => new Uri(BaseUri, path).ToString();

    public void Serve(string path, byte[] body)
    {
        lock (_bodies) _bodies[path] = body;
    }

    /// <summary>The next requests for path get these statuses, with "Retry-After: 2".</summary>
    public void Refuse(string path, params HttpStatusCode[] statuses)
    {
        lock (_bodies) _refusals[path] = new Queue<HttpStatusCode>(statuses);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            Handle(context);
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.TrimStart('/');
        var range = context.Request.Headers["Range"];
        var response = context.Response;
        byte[]? body;
        HttpStatusCode? refusal = null;
        lock (_bodies)
        {
            Requests.Add((path, range));
            _bodies.TryGetValue(path, out body);
            if (_refusals.TryGetValue(path, out var queue) && queue.Count > 0) refusal = queue.Dequeue();
        }

        if (refusal is { } status)
        {
            response.StatusCode = (int)status;
            response.Headers["Retry-After"] = "2";
        }
        else if (body is null)
        {
            response.StatusCode = 404;
        }
        else
        {
            var from = range is not null && range.StartsWith("bytes=", StringComparison.Ordinal)
                ? int.Parse(range["bytes=".Length..].TrimEnd('-'))
                : 0;
            if (from > 0)
            {
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {from}-{body.Length - 1}/{body.Length}";
            }
            response.ContentLength64 = body.Length - from;
            response.OutputStream.Write(body, from, body.Length - from);
        }
        response.Close();
    }

    public void Dispose() => _listener.Close();
}
