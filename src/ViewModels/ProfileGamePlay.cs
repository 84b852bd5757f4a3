using BrabeVio.Models;
using BrabeVio.Models.Games;

namespace BrabeVio.ViewModels;

/// <summary>
/// One game's time and last-played, read either from this PC's settings or from the cloud's progress.
/// </summary>
public sealed record GamePlay(GameId Game, long PlayTimeSeconds, DateTime? LastPlayedUtc, int? Sessions)
{
    public static GamePlay FromSettings(GameId game, GameSettings settings)
    {
        // The last session's start wins over the stored last-played time when both exist.
        return new GamePlay(game, settings.PlayTimeSeconds, settings.LastSession?.StartedUtc ?? settings.LastPlayedUtc, null);
    }

    public static GamePlay FromProgress(GameId game, GameProgress progress)
    {
        return new GamePlay(game, progress.PlayTimeSeconds, progress.LastPlayedAt?.UtcDateTime, progress.Sessions);
    }
}

/// <summary>
/// The profile panel's texts. <b>Pure</b>: no store, no catalogue, no clock.
/// </summary>
public static class ProfileText
{
    public const string FromTalsabex = "From Talsabex";
    public const string OnThisPc = "On this PC";

    public static string Source(PlaySource source)
    {
        return source == PlaySource.Talsabex ? FromTalsabex : OnThisPc;
    }

    public static string SourceDetail(PlaySource source)
    {
        return source switch
        {
            PlaySource.Talsabex => "All four games, summed by Talsabex over the sessions every PC you play on reported",
            _ => "All four games, as this launcher recorded them on this PC"
        };
    }

    public static string PlayTime(long seconds)
    {
        // Under a minute counts as no play: 59 seconds gives "None", 60 gives "1 min".
        if (seconds < 60)
        {
            return "None";
        }

        var span = TimeSpan.FromSeconds(seconds);
        // Hours are the whole total, not the hours component: 90000 s is "25 h 0 min", 3599 s is
        // "59 min".
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes} min" : $"{(int)span.TotalMinutes} min";
    }

    public static string LastPlayed(DateTime? lastUtc, DateTime nowUtc)
    {
        if (lastUtc is not { } then)
        {
            return "Never";
        }

        var ago = Ago(then, nowUtc);
        // Capitalises the relative text ("just now" becomes "Just now"); past 30 days a date is
        // shown instead.
        return ago is null ? Date(then) : char.ToUpperInvariant(ago[0]) + ago[1..];
    }

    /// <remarks>
    /// Always says what the text <i>means</i>: the conflict colour carries the same message however it is read.
    /// </remarks>
    public static string Saves(SaveBackup saves, DateTime nowUtc)
    {
        return saves.State switch
        {
            SaveBackupState.NotSignedIn => "Sign in to back up",
            SaveBackupState.NotBackedUp => "Not backed up",
            SaveBackupState.BackedUp when saves is { WhenUtc: { } when, Device: { Length: > 0 } device } =>
                $"Backed up {Ago(when, nowUtc) ?? "on " + Date(when)} from {device}",
            SaveBackupState.BackedUp =>
                throw new ArgumentException("A backup names when and from which PC it was made.", nameof(saves)),
            SaveBackupState.Conflict =>
                "Changed here and on " + (string.IsNullOrEmpty(saves.Device) ? "another PC" : saves.Device),
            _ => throw new ArgumentOutOfRangeException(nameof(saves), saves.State, null)
        };
    }

    /// <summary>
    /// A key into the window's themed brush collection — a key, not the brush. Backed up is <b>normal</b> text
    /// (secondary), a conflict the one thing that is not normal.
    /// </summary>
    public static string SavesBrushKey(SaveBackupState state)
    {
        return state switch
        {
            SaveBackupState.BackedUp => "TextSecondaryBrush",
            SaveBackupState.Conflict => "AccentOrangeBrush",
            _ => "TextMutedBrush"
        };
    }

    private static string? Ago(DateTime then, DateTime nowUtc)
    {
        // A future time gives a negative gap, which is under one minute and reads "just now".
        var gap = nowUtc - then;

        return gap switch
        {
            { TotalMinutes: < 1 } => "just now",
            { TotalHours: < 1 } => $"{(int)gap.TotalMinutes} min ago",
            { TotalDays: < 1 } => $"{(int)gap.TotalHours} h ago",
            { TotalDays: < 30 } => $"{(int)gap.TotalDays} d ago",
            _ => null
        };
    }

    private static string Date(DateTime utc)
    {
        // Unspecified kinds are taken as UTC; otherwise ToLocalTime would treat them as local and
        // not shift them.
        var utcAnchored = utc.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : utc;
        // Invariant culture keeps month names in English whatever the system language.
        return utcAnchored.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
}
