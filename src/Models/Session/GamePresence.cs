namespace BrabeVio.Models.Session;

/// <summary>What Discord shows for a live session: its two lines and when it started.</summary>
public sealed record GamePresence(string Details, string? State, DateTime StartUtc);
