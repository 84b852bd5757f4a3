using System.Globalization;
using System.Windows.Media;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;

namespace BrabeVio.ViewModels;

/// <summary>
/// One game's row on the profile section: its art, what it *is* (<see cref="GameInfo"/>) and how
/// it stands against <i>this computer</i> — time, last played, saves.
/// </summary>
public sealed class ProfileGameRowViewModel
{
    public ProfileGameRowViewModel(GameInfo info, GamePlay play, SaveBackup saves, DateTime nowUtc)
    {
        // Guards against pairing one game's art with another game's play time.
        if (play.Game != info.Id)
        {
            throw new ArgumentException($"Expected play for {info.Id}, observed {play.Game}.", nameof(play));
        }

        Info = info;
        Play = play;
        Saves = saves;

        // Texts are computed once at construction against the nowUtc passed in, so "5 min ago"
        // does not advance until the row is rebuilt.
        PlayTimeText = ProfileText.PlayTime(play.PlayTimeSeconds);
        LastPlayedText = ProfileText.LastPlayed(play.LastPlayedUtc, nowUtc);
        // Settings-sourced play has no session count; the empty text pairs with HasSessions being
        // false.
        SessionsText = play.Sessions?.ToString(CultureInfo.InvariantCulture) ?? "";

        SavesText = ProfileText.Saves(saves, nowUtc);
    }

    public GameInfo Info { get; }
    public GamePlay Play { get; }
    public SaveBackup Saves { get; }

    /// <summary>The game's title art.</summary>
    public string CoverArt => Info.TitleArt;

    public string ShortTitle => Info.ShortTitle;

    public string PlayTimeText { get; }
    public string LastPlayedText { get; }
    public string SessionsText { get; }
    public bool HasSessions => Play.Sessions is not null;

    public SaveBackupState SaveState => Saves.State;

    /// <summary>Never blank: a row cannot look the same as one whose value has not loaded yet.</summary>
    public string SavesText { get; }

    /// <summary>A brush <b>key</b>, resolved to the themed brush by <see cref="SavesBrush"/>.</summary>
    public string SavesBrushKey => ProfileText.SavesBrushKey(Saves.State);

    /// <summary>
    /// May be null when the key is not found among the theme's brushes.
    /// </summary>
    public Brush? SavesBrush => ThemeBrushes.Get(SavesBrushKey);
}
