/*
 * Contracts for following a running game's session and for queuing and uploading finished sessions
 * to the account. The monitor raises property-change notifications, and its Game is nullable.
 */
namespace BrabeVio.Services.Session;

using System.ComponentModel;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;

/// <summary>Follows a running game's session.</summary>
public interface ISessionMonitor : INotifyPropertyChanged
{
    SessionSnapshot Session { get; }
    GameId? Game { get; }
    bool IsFollowing { get; }
    SessionState State { get; }
    SessionStatus Status { get; }
    TimeSpan Elapsed { get; }
    /// <summary>
    /// postStart defaults to false. EndAsync returns a SessionEnd.
    /// </summary>
    void Begin(RunningGameRecord game, bool postStart = false);
    Task<SessionEnd> EndAsync();
}

/// <summary>Queues played sessions and uploads them to the account.</summary>
public interface ISessionUploader
{
    /// <summary>
    /// Takes UTC start and exit times plus a separate seconds count and a journal id string.
    /// Returns a bool.
    /// </summary>
    Task<bool> QueueAsync(GameId game, DateTime startedUtc, DateTime exitUtc, long seconds, string journalSid, CancellationToken ct = default);
    Task UploadAsync(CancellationToken ct = default);
}
