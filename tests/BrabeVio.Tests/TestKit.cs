using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Services;

namespace BrabeVio.Tests;

/// <summary>A folder under the temp path, removed afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brabevio-" + Guid.NewGuid().ToString("N"))).FullName;

    public string this[string name] => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

internal static class TestKit
{
    /// <summary>A stand-in from the repository's stubs/ folder, found above the test folder.</summary>
    public static string Stub(string name)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(System.IO.Path.Combine(dir.FullName, "stubs", name)))
                return System.IO.Path.Combine(dir.FullName, "stubs", name);
        throw new FileNotFoundException($"stubs/{name} not found above {AppContext.BaseDirectory}");
    }

    /// <summary>Copies a stand-in into a folder, where the launcher looks for the program it stands for.</summary>
    public static void PlaceStub(string name, string directory)
    {
        Directory.CreateDirectory(directory);
        var target = System.IO.Path.Combine(directory, name);
        File.Copy(Stub(name), target);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>Waits for a condition that other threads bring about; fails after 20 seconds.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var waited = Stopwatch.StartNew(); !done(); await Task.Delay(50))
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(20), "timed out");
    }
}

/// <summary>
/// The launcher's logs without the WPF dispatcher LauncherLog delivers through: each game's
/// lines in one list.
/// </summary>
internal sealed class ListLogs : ILauncherLogs
{
    readonly Dictionary<GameId, ListLog> _logs = [];
    public event Action<GameId>? ContentChanged { add { } remove { } }

    public ILauncherLog For(GameId game)
    {
        lock (_logs)
            return _logs.TryGetValue(game, out var log) ? log : _logs[game] = new ListLog();
    }

    public sealed class ListLog : ILauncherLog
    {
        public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }
        public ObservableCollection<string> Lines { get; } = [];
        public IReadOnlyList<string> Snapshot() { lock (Lines) return [.. Lines]; }
        public bool HasContent => Lines.Count > 0;
        public string Text => string.Join("\n", Snapshot());
        public void BeginSection(string title) => Append(title);
        public void Append(string line) { lock (Lines) Lines.Add(line); }
        public void Clear() { lock (Lines) Lines.Clear(); }
    }
}

/// <summary>Toasts kept as (type, title, detail), off the WPF dispatcher.</summary>
internal sealed class ToastRecorder : IToastService
{
    public List<(ToastType Type, string Title, string? Detail)> Shown { get; } = [];
    public ObservableCollection<Toast> Toasts { get; } = [];
    public event Action<Guid>? DismissAnimating { add { } remove { } }
    public void Success(string title, string? detail = null) => Add(ToastType.Success, title, detail);
    public void Error(string title, string? detail = null) => Add(ToastType.Error, title, detail);
    public void Warning(string title, string? detail = null) => Add(ToastType.Warning, title, detail);
    public void Info(string title, string? detail = null) => Add(ToastType.Info, title, detail);
    public void Show(Toast toast) => Add(toast.Type, toast.Title, toast.Detail);
    public void Dismiss(Guid id) { }
    public void RemoveImmediate(Guid id) { }
    private void Add(ToastType type, string title, string? detail) { lock (Shown) Shown.Add((type, title, detail)); }
}

/// <summary>One request as a loopback server saw it.</summary>
internal sealed record SeenRequest(string Method, string Path, string? Auth, string? Range, string Body)
{
    public string Form(string name) => System.Web.HttpUtility.ParseQueryString(Body)[name] ?? "";
}

/// <summary>An HttpListener on 127.0.0.1 that records each request and answers it as the test says.</summary>
internal sealed class Loopback : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Action<SeenRequest, HttpListenerResponse> _answer;
    public List<SeenRequest> Seen { get; } = new();
    public Uri Base { get; }

    /// <summary>Answers each request with the handler's status and JSON body.</summary>
    public Loopback(Func<SeenRequest, (int Status, string Body)> handle) : this((request, response) =>
    {
        (int Status, string Body) answer;
        try { answer = handle(request); }
        catch (Exception ex) { answer = (599, ex.Message); }
        response.StatusCode = answer.Status;
        response.ContentType = "application/json";
        Write(response, Encoding.UTF8.GetBytes(answer.Body));
    })
    {
    }

    public Loopback(Action<SeenRequest, HttpListenerResponse> answer)
    {
        _answer = answer;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Base = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Base.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url(string path) => new Uri(Base, path).ToString();

    public static void Write(HttpListenerResponse response, ReadOnlySpan<byte> body)
    {
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request on its own, so a client that stops reading holds up no other.
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        try
        {
            using var reader = new StreamReader(context.Request.InputStream);
            var request = new SeenRequest(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
                context.Request.Headers["Authorization"], context.Request.Headers["Range"], await reader.ReadToEndAsync());
            lock (Seen) Seen.Add(request);
            _answer(request, context.Response);
            context.Response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The client went away mid-answer (a cancelled download).
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// A download feed on a loopback server: serves bodies by path, honours "Range: bytes=N-" with a
/// 206, can refuse a path with given status codes first, and can hold a body back mid-way.
/// </summary>
internal sealed class LoopbackFeed : IDisposable
{
    private readonly Dictionary<string, byte[]> _bodies = new();
    private readonly Dictionary<string, Queue<HttpStatusCode>> _refusals = new();
    private readonly Dictionary<string, int> _holds = new();
    private readonly ManualResetEventSlim _released = new();
    private readonly Loopback _server;

    public LoopbackFeed() => _server = new Loopback(Answer);

    public Uri BaseUri => _server.Base;

    /// <summary>Every request in order: its path and its Range header.</summary>
    public List<(string Path, string? Range)> Requests
    {
        get { lock (_server.Seen) return _server.Seen.Select(r => (r.Path.TrimStart('/'), r.Range)).ToList(); }
    }

    public string Url(string path) => _server.Url(path);

    public void Serve(string path, byte[] body)
    {
        lock (_bodies) _bodies[path] = body;
    }

    /// <summary>The next requests for path get these statuses, with "Retry-After: 2".</summary>
    public void Refuse(string path, params HttpStatusCode[] statuses)
    {
        lock (_bodies) _refusals[path] = new Queue<HttpStatusCode>(statuses);
    }

    /// <summary>
    /// The next answer for path sends its first bytes, then waits until the feed is disposed (20
    /// seconds at most, so a client that never lets go fails rather than hangs).
    /// </summary>
    public void Hold(string path, int bytes)
    {
        lock (_bodies) _holds[path] = bytes;
    }

    private void Answer(SeenRequest request, HttpListenerResponse response)
    {
        var path = request.Path.TrimStart('/');
        byte[]? body;
        HttpStatusCode? refusal = null;
        int? held;
        lock (_bodies)
        {
            _bodies.TryGetValue(path, out body);
            if (_refusals.TryGetValue(path, out var queue) && queue.Count > 0) refusal = queue.Dequeue();
            held = _holds.Remove(path, out var bytes) ? bytes : null;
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
            var from = request.Range is { } range && range.StartsWith("bytes=", StringComparison.Ordinal)
                ? int.Parse(range["bytes=".Length..].TrimEnd('-'))
                : 0;
            if (from > 0)
            {
                response.StatusCode = 206;
                response.Headers["Content-Range"] = $"bytes {from}-{body.Length - 1}/{body.Length}";
            }
            if (held is { } first)
            {
                response.ContentLength64 = body.Length - from;
                response.OutputStream.Write(body.AsSpan(from, first));
                response.OutputStream.Flush();
                _released.Wait(TimeSpan.FromSeconds(20));
                response.OutputStream.Write(body.AsSpan(from + first));
            }
            else
            {
                Loopback.Write(response, body.AsSpan(from));
            }
        }
    }

    public void Dispose()
    {
        _released.Set();
        _server.Dispose();
    }
}

/// <summary>Sends the launcher's fixed feed URLs to a loopback feed instead.</summary>
internal sealed class ToFeed(Uri feed) : DelegatingHandler(new HttpClientHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        request.RequestUri = new Uri(feed, LauncherEndpoints.Site.MakeRelativeUri(request.RequestUri!));
        return base.SendAsync(request, ct);
    }
}
