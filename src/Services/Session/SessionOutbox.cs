using System.Text.Json;
using BrabeVio.Models.Session;

namespace BrabeVio.Services.Session;

/// <summary>
/// Played sessions waiting for upload: one JSON file per <see cref="QueuedSession"/> in a
/// folder under the launcher's data folder, so a session outlives the launcher until the
/// account has it.
/// </summary>
public sealed class SessionOutbox
{
    public const string FolderName = "session-outbox";

    private readonly string _folder;

    public SessionOutbox(string appDataDir) => _folder = Path.Combine(appDataDir, FolderName);

    /// <summary>
    /// Written to a sibling file and moved into place, so the queue never holds a half-written
    /// session.
    /// </summary>
    public void Add(QueuedSession session)
    {
        Directory.CreateDirectory(_folder);
        // The name starts with the time it was queued, so the folder sorts oldest first.
        var path = Path.Combine(_folder, $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}.json");
        File.WriteAllText(path + ".partial", JsonSerializer.Serialize(session));
        File.Move(path + ".partial", path);
    }

    /// <summary>The queued sessions, oldest first, each with its file. A file that does not read as a session is left out.</summary>
    public IReadOnlyList<(string File, QueuedSession Session)> Pending()
    {
        if (!Directory.Exists(_folder))
            return [];

        var pending = new List<(string, QueuedSession)>();
        foreach (var file in Directory.GetFiles(_folder, "*.json").Order(StringComparer.Ordinal))
        {
            try
            {
                if (JsonSerializer.Deserialize<QueuedSession>(File.ReadAllText(file)) is { Session: not null } session)
                    pending.Add((file, session));
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
            {
            }
        }
        return pending;
    }

    /// <summary>Takes a session out of the queue; a file already gone is no error.</summary>
    public void Remove(string file) => File.Delete(file);
}
