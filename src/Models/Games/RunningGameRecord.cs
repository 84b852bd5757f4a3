using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrabeVio.Models.Games;

/// <summary>
/// What the launcher remembers about a running game process, so it can be recognized again
/// after a launcher restart.
///
/// Process ids are recycled, so a pid alone cannot be trusted after a restart; pairing it
/// with the process's own start time makes "is this the same run" a checkable question.
/// </summary>
public sealed record RunningGameRecord(
    int Pid,
    GameId Game,
    DateTime StartedUtc,
    string ExePath,
    string JournalPath = null)
{
    public const string FileName = "running-game.json";

    [JsonPropertyName("pid")]
    public int Pid { get; init; } = Pid;

    [JsonPropertyName("game")]
    public GameId Game { get; init; } = Game;

    [JsonPropertyName("startedUtc")]
    public DateTime StartedUtc { get; init; } = StartedUtc;

    [JsonPropertyName("exePath")]
    public string ExePath { get; init; } = ExePath;

    [JsonPropertyName("journalPath")]
    public string JournalPath { get; init; } = JournalPath;

    public static string PathIn(string appDataDirectory) => Path.Combine(appDataDirectory, FileName);

    public void Save(string appDataDirectory)
    {
        Directory.CreateDirectory(appDataDirectory);
        // Overwrites any earlier record, so at most one running game is remembered at a time.
        File.WriteAllText(PathIn(appDataDirectory), JsonSerializer.Serialize(this));
    }

    /// <summary>Missing or unreadable is "no record", never a thrown startup failure.</summary>
    public static RunningGameRecord Load(string appDataDirectory)
    {
        var path = PathIn(appDataDirectory);
        try
        {
            // A file that holds the JSON literal null also yields null here.
            return File.Exists(path) ? JsonSerializer.Deserialize<RunningGameRecord>(File.ReadAllText(path)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Delete(string appDataDirectory)
    {
        try
        {
            // Deleting a file that does not exist does not throw, so clearing an already-cleared
            // record is harmless.
            File.Delete(PathIn(appDataDirectory));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Whether the live process is the one this record was written for. Tolerance covers
    /// the one place the two clocks legitimately disagree: this was stamped after launch,
    /// so the recorded start may trail the OS's own by a little.
    /// </summary>
    public bool Matches(ProcessSnapshot process) =>
        process.Pid == Pid &&
        !process.HasExited &&
        string.Equals(process.Name, "gk", StringComparison.OrdinalIgnoreCase) &&
        (process.StartedUtc - StartedUtc).Duration() <= StartTolerance;

    /// <summary>
    /// Two seconds either side: an earlier or later recorded start both match, since Duration takes
    /// the absolute difference.
    /// </summary>
    public static readonly TimeSpan StartTolerance = TimeSpan.FromSeconds(2);
}

/// <summary>
/// Just what <see cref="RunningGameRecord.Matches"/> reads, so the matcher never needs a
/// live <c>Process</c> handle.
/// </summary>
public sealed record ProcessSnapshot(int Pid, string Name, DateTime StartedUtc, bool HasExited);
