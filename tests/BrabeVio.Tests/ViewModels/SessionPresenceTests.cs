/*
 * Checks that SessionPresence keeps Discord presence in step with a session by driving a stub
 * monitor and recording what reaches a stub Discord service. Each Follow call sets the game,
 * status and elapsed time and then raises PropertyChanged for Status, the one change the presence
 * object reacts to. The `on` variable is read through a closure, so the test can switch presence
 * off between steps.
 */
using System.ComponentModel;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;
using BrabeVio.Services;
using BrabeVio.Services.Session;
using BrabeVio.ViewModels;

namespace BrabeVio.Tests.ViewModels;

/// <summary>The Discord presence follows the live session while presence is on.</summary>
public sealed class SessionPresenceTests
{
    [Fact]
    public void A_live_session_is_shown_while_on_and_the_launcher_again_once_it_ends()
    {
        var monitor = new Monitor();
        var discord = new RecordingDiscord();
        var on = true;
        // The presence object is discarded because the test watches only what reaches the
        // recording service.
        _ = new SessionPresence(monitor, discord, () => on);

        monitor.Follow(GameId.ValrelioX, new SessionStatus(SessionActivity.Racing, Track: "Spargus"), TimeSpan.FromMinutes(3));
        var shown = Assert.Single(discord.Sent);
        Assert.Equal(GameCatalog.Get(GameId.ValrelioX).Title, shown.Details);
        Assert.Equal("Racing on Spargus", shown.State);
        // StartUtc should lie about the elapsed time in the past, so 3 minutes elapsed places it 3
        // to 4 minutes back, leaving room for the test's own run time.
        Assert.InRange(DateTime.UtcNow - shown.StartUtc, TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(4));

        monitor.Follow(GameId.ValrelioX, SessionStatus.Running, TimeSpan.FromMinutes(4));
        // A plain running status still sends a session, but with no state line.
        Assert.Null(discord.Sent[^1].State);

        monitor.Follow(GameId.ValrelioX, SessionStatus.Ended, TimeSpan.FromMinutes(5));
        // An ended session switches to browsing instead of sending another session.
        Assert.Equal(1, discord.Browsing);

        on = false;
        monitor.Follow(GameId.ValrelioX, SessionStatus.Running, TimeSpan.FromMinutes(6));
        // With presence off, the running update sends nothing and browsing is not called again.
        Assert.Equal(2, discord.Sent.Count);
        Assert.Equal(1, discord.Browsing);
    }

    /// <summary>
    /// Only session sends and browsing calls are recorded; the other calls do nothing.
    /// </summary>
    private sealed class RecordingDiscord : IDiscordService
    {
        public List<GamePresence> Sent { get; } = [];
        public int Browsing { get; private set; }
        public void Initialize() { }
        public void SetBrowsing() => Browsing++;
        public void SetUpdating(int percent) { }
        public void SetSession(GamePresence presence) => Sent.Add(presence);
        public void Shutdown() { }
    }

    private sealed class Monitor : ISessionMonitor
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public SessionSnapshot Session => SessionSnapshot.None;
        public GameId? Game { get; private set; }
        public bool IsFollowing => Game is not null;
        /// <summary>
        /// State is built from Status in both positions, so it follows whatever Follow last set.
        /// </summary>
        public SessionState State => new(Status, Status, null);
        public SessionStatus Status { get; private set; } = SessionStatus.Running;
        public TimeSpan Elapsed { get; private set; }
        public void Begin(RunningGameRecord game, bool postStart = false) { }
        public Task<SessionEnd> EndAsync() => throw new NotSupportedException();

        public void Follow(GameId game, SessionStatus status, TimeSpan elapsed)
        {
            (Game, Status, Elapsed) = (game, status, elapsed);
            // Only the Status name is raised, though Game and Elapsed change along with it.
            PropertyChanged?.Invoke(this, new(nameof(Status)));
        }
    }
}
