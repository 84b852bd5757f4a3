using System.ComponentModel;
using BrabeVio.Models.Games;
using BrabeVio.Models.Session;
using BrabeVio.Services;
using BrabeVio.Services.Session;

namespace BrabeVio.ViewModels;

/// <summary>
/// Shows the followed session in Discord while presence is on: the game, what the player
/// is doing in it, and since when. Without a live session the launcher shows as browsed.
/// </summary>
public sealed class SessionPresence
{
    private readonly ISessionMonitor? _session;
    private readonly IDiscordService _discord;
    private readonly Func<bool> _enabled;

    public SessionPresence(ISessionMonitor? session, IDiscordService discord, Func<bool> enabled)
    {
        _session = session;
        _discord = discord;
        _enabled = enabled;
        if (session is not null)
            session.PropertyChanged += OnSessionChanged;
    }

    // Elapsed ticks every second; Discord counts the clock itself from the start time.
    private void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ISessionMonitor.Status) or nameof(ISessionMonitor.IsFollowing))
            Resend();
    }

    /// <summary>Sends the current presence, when presence is on.</summary>
    public void Resend()
    {
        if (!_enabled())
            return;
        if (_session is { IsFollowing: true, Game: { } game } session && session.Status.Activity != SessionActivity.Ended)
            _discord.SetSession(For(game, session.Status, DateTime.UtcNow - session.Elapsed));
        else
            _discord.SetBrowsing();
    }

    internal static GamePresence For(GameId game, SessionStatus status, DateTime startUtc)
        => new(GameCatalog.Get(game).Title, Describe(status), startUtc);

    /// <summary>The second line: what the session's status says, or nothing when it says nothing more than running.</summary>
    private static string? Describe(SessionStatus status) =>
        status.Activity is SessionActivity.Running or SessionActivity.Ended ? null : SessionText.Activity(status);
}
