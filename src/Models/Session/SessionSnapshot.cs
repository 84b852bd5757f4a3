namespace BrabeVio.Models.Session;

/// <summary>
/// What a session has written, as it stands now: its start line, the lines read so far,
/// the latest timestamp and whether the end has been seen.
/// </summary>
public sealed record SessionSnapshot(
    SessionLine Start,
    IReadOnlyList<SessionLine> Lines,
    long LastT,
    bool EndSeen)
{
    public const int ReadableVersion = 1;
    /// <summary>
    /// Shared empty snapshot: no start line, so Sid and Game are null and it is not readable.
    /// </summary>
    public static readonly SessionSnapshot None = new(null, [], 0, false);

    public string Sid => Start?.Sid;
    public string Game => Start?.Field("game");
    /// <summary>
    /// Only version 1 is readable; a missing start line or version is not.
    /// </summary>
    public bool IsReadable => Start?.Version == ReadableVersion;
}
