using System.Collections.ObjectModel;
using System.ComponentModel;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;
using BrabeVio.Services;
using BrabeVio.Services.Account;

namespace BrabeVio.Tests.Session;

/// <summary>A temporary folder under the system temp path, removed afterwards.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brabevio-session-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>
/// The launcher's logs without the WPF dispatcher LauncherLog delivers through: each game's
/// lines in one list.
/// </summary>
sealed class ListLogs : ILauncherLogs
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

/// <summary>A signed-in account session; the uploader reads only whether someone is signed in and when that changes.</summary>
sealed class SignedInSession : IAccountSession
{
    public bool IsSignedIn { get; set; } = true;
    public string Username => "player";
    public event Action<bool>? AuthStateChanged;
    public void Raise(bool signedIn) => AuthStateChanged?.Invoke(signedIn);
    public Task<RestoreOutcome> RestoreAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<DeviceRequest> BeginSignInAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<DevicePollOutcome> CompleteSignInAsync(DeviceAuthorization authorization, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> GetAccessTokenAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task<string> RefreshAfterUnauthorizedAsync(string rejected, CancellationToken ct = default) => throw new NotSupportedException();
    public void ForgetStoredSignIn() => throw new NotSupportedException();
    public Task<LogoutOutcome> SignOutAsync(CancellationToken ct = default) => throw new NotSupportedException();
}

/// <summary>
/// The account API as the uploader sees it: the profile names <see cref="Account"/>, and every
/// posted session is recorded and answered with <see cref="Answer"/>.
/// </summary>
sealed class RecordingAccountApi : IAccountApi
{
    public Guid Account { get; set; } = Guid.NewGuid();
    public Func<SessionReport, SessionPostStatus> Answer { get; set; } = _ => SessionPostStatus.Created;
    public List<SessionReport> Posted { get; } = [];

    public Task<AccountApiResult> GetMeAsync(CancellationToken ct = default) => Task.FromResult(new AccountApiResult(
        AccountApiStatus.Ok, new AccountInfo(Account, "player", "Player", "player@example.invalid", true, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch)));

    public Task<SessionPostResult> PostSessionAsync(SessionReport session, CancellationToken ct = default)
    {
        Posted.Add(session);
        return Task.FromResult(new SessionPostResult(Answer(session), "said no"));
    }

    public Task<AccountApiResult> UpdateDisplayNameAsync(string displayName, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<ProgressResult> GetProgressAsync(CancellationToken ct = default) => throw new NotSupportedException();
}

static class Journal
{
    /// <summary>One journal line as the runtime writes it, parsed.</summary>
    public static SessionLine Line(long t, string ev, string sid, long? pid = null, string? extra = null)
        => SessionLine.Parse($$"""{"t":{{t}},"ev":"{{ev}}","sid":"{{sid}}"{{(pid is null ? "" : $",\"v\":1,\"pid\":{pid}")}}{{extra}}}""")!;
}
