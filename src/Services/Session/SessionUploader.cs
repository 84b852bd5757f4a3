using BrabeVio.Models.Games;
using BrabeVio.Models.Session;
using BrabeVio.Services.Account;

namespace BrabeVio.Services.Session;

/// <summary>
/// Queues each played session for the signed-in account, and posts the queue to the
/// account's API. What the server took, or refused for good, leaves the queue; the rest
/// waits for the next upload.
/// </summary>
public sealed class SessionUploader : ISessionUploader
{
    private readonly SessionOutbox _outbox;
    private readonly IAccountSession _account;
    private readonly IAccountApi _api;
    private readonly ILauncherLogs _logs;
    private readonly Func<GameId> _activeGame;
    private readonly string _machineName;
    /// <summary>The signed-in account's id once the API has named it; forgotten at every sign-in change.</summary>
    private Guid? _accountId;

    /// <param name="activeGame">The game whose log takes the upload's lines.</param>
    /// <param name="machineName">The device the reports name; null means this machine's name.</param>
    public SessionUploader(SessionOutbox outbox, IAccountSession account, IAccountApi api, ILauncherLogs logs,
        Func<GameId> activeGame, string? machineName = null)
    {
        _outbox = outbox;
        _account = account;
        _api = api;
        _logs = logs;
        _activeGame = activeGame;
        _machineName = machineName ?? Environment.MachineName;
        _account.AuthStateChanged += _ => _accountId = null;
    }

    /// <summary>False when the session was not queued: nobody is signed in, or the account could not be told.</summary>
    public async Task<bool> QueueAsync(GameId game, DateTime startedUtc, DateTime exitUtc, long seconds, string journalSid,
        CancellationToken ct = default)
    {
        var log = _logs.For(game);
        if (!_account.IsSignedIn)
            return false;

        var account = await AccountIdAsync(log, ct);
        if (account is null)
        {
            log.Append("The session was not queued for upload.");
            return false;
        }

        var report = SessionReport.For(game, startedUtc, exitUtc, seconds, journalSid, _machineName);
        _outbox.Add(new QueuedSession(account.Value, report));
        log.Append($"Session {report.Sid} ({report.Seconds} s) is queued for upload.");
        return true;
    }

    /// <summary>Posts the signed-in account's queued sessions, oldest first, until one cannot be posted now.</summary>
    public async Task UploadAsync(CancellationToken ct = default)
    {
        if (!_account.IsSignedIn)
            return;
        var log = _logs.For(_activeGame());
        var account = await AccountIdAsync(log, ct);
        if (account is null)
            return;

        // Sessions queued under another account wait for that account to sign in.
        foreach (var (file, queued) in _outbox.Pending().Where(p => p.Session.AccountId == account))
        {
            var result = await _api.PostSessionAsync(queued.Session, ct);
            switch (result.Status)
            {
                case SessionPostStatus.Created:
                case SessionPostStatus.Repeat:
                    _outbox.Remove(file);
                    break;
                case SessionPostStatus.Refused:
                    // Sending it again would be refused again.
                    _outbox.Remove(file);
                    log.Append($"The account refused session {queued.Session.Sid}: {result.Error}");
                    break;
                default:
                    // Signed out or unreachable: the rest stays queued for the next upload.
                    log.Append($"Session {queued.Session.Sid} stays queued: {result.Error ?? result.Status.ToString()}");
                    return;
            }
        }
    }

    private async Task<Guid?> AccountIdAsync(ILauncherLog log, CancellationToken ct)
    {
        if (_accountId is { } known)
            return known;
        var me = await _api.GetMeAsync(ct);
        if (me is { Status: AccountApiStatus.Ok, Profile: { } profile })
            return _accountId = profile.Id;
        log.Append($"The account could not be read for the session upload: {me.Error ?? me.Status.ToString()}");
        return null;
    }
}
