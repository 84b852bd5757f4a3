/*
 * Loads and saves launcher settings and a download state as JSON files in the app data directory.
 * A settings read retries briefly on I/O errors and wraps its failures in SettingsLoadException.
 * LoadOrRecover turns those failures into defaults, moving an unparseable file aside and writing a
 * line to a recovery log. Before the full read, the schema version is probed to choose serializer
 * options, so older documents still accept the old preset name. Saves write a temporary file and
 * then move it over the target, and Save raises SettingsChanged afterwards.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrabeVio.Models;

namespace BrabeVio.Services;

public class SettingsLoadException : Exception
{
    public string Path { get; }

    public SettingsLoadException(string path, Exception inner)
        : base($"Expected to read settings at {path}; observed: {inner.Message}", inner)
        => Path = path;

    /// <summary>
    /// True only when the wrapped failure is a JSON parse error, and LoadOrRecover uses it to
    /// choose between moving the file aside and leaving it in place.
    /// </summary>
    public bool IsCorrupt => InnerException is JsonException;
}

public class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public const string FileName = "settings.json";

    /// <summary>
    /// Static initializers run in text order, so this must stay below JsonOptions, which it copies.
    /// </summary>
    private static readonly JsonSerializerOptions SchemaTwoJsonOptions =
        WithSchemaTwoPresetNames(JsonOptions);

    /// <summary>
    /// Three delays allow up to four reads, about 350 ms of waiting in total before the I/O error
    /// is reported.
    /// </summary>
    private static readonly TimeSpan[] ReadRetryDelays =
    {
        TimeSpan.FromMilliseconds(50),
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(200)
    };

    private readonly string _settingsPath;
    private readonly string _downloadStatePath;
    private readonly string _recoveryLogPath;

    public SettingsService(string appDataDir)
    {
        _settingsPath = Path.Combine(appDataDir, FileName);
        _downloadStatePath = Path.Combine(appDataDir, "download-state.json");
        _recoveryLogPath = Path.Combine(appDataDir, "settings-recovery.log");
    }

    public AppSettings Load()
    {
        var settings = ReadSettingsFile();
        settings.Normalize();
        return settings;
    }

    /// <summary>
    /// Loads the settings and falls back to defaults. A settings.json that does not parse is
    /// moved aside first; one that cannot be read is left in place. Either case is noted in the
    /// recovery log, and nothing is saved.
    /// </summary>
    public AppSettings LoadOrRecover()
    {
        try
        {
            return Load();
        }
        catch (SettingsLoadException e) when (e.IsCorrupt)
        {
            // The timestamp has one-second resolution, and overwrite lets a second recovery in the
            // same second replace the earlier copy.
            var corrupt = $"{_settingsPath}.corrupt-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
            // With the file moved away, the next Load finds no settings and starts from defaults
            // instead of failing again.
            File.Move(_settingsPath, corrupt, overwrite: true);
            AppendRecoveryLog($"settings.json did not parse ({e.InnerException!.Message}); " +
                              $"moved to {Path.GetFileName(corrupt)} and started from defaults");

            var recovered = new AppSettings();
            recovered.Normalize();
            return recovered;
        }
        catch (SettingsLoadException e)
        {
            // The unreadable file stays where it is, so a later run can read it once the lock or
            // permission problem clears.
            AppendRecoveryLog($"settings.json could not be read ({e.InnerException!.Message}); " +
                              "running on defaults without saving");
            var failSafe = new AppSettings();
            failSafe.Normalize();
            return failSafe;
        }
    }

    private AppSettings ReadSettingsFile()
    {
        // A missing file yields defaults, and Load normalizes them.
        if (!File.Exists(_settingsPath)) return new AppSettings();

        int attempt = 0;
        while (true)
        {
            try
            {
                var json = File.ReadAllText(_settingsPath);
                // The text is parsed twice, once by OptionsFor for the version and then in full,
                // and a JSON null gives defaults.
                return JsonSerializer.Deserialize<AppSettings>(json, OptionsFor(json)) ?? new AppSettings();
            }
            catch (IOException) when (attempt < ReadRetryDelays.Length)
            {
                // A concurrent save may be replacing the file; give that write time to land.
                Thread.Sleep(ReadRetryDelays[attempt]);
                // After the third retry the filter fails, so the next I/O error falls through to
                // the wrapping catch below.
                attempt++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                // Exceptions of other types propagate without being wrapped.
                throw new SettingsLoadException(_settingsPath, e);
            }
        }
    }

    /// <summary>
    /// Schema 2 wrote game presets by their old names. A document older than schema 3, or one
    /// without a schema version, is read with the old preset name accepted.
    /// </summary>
    private static JsonSerializerOptions OptionsFor(string json)
    {
        // A missing or null schemaVersion counts as 1. For example, 2 selects the schema-two
        // options and 3 selects the current ones, and a probe that fails to parse throws
        // JsonException to ReadSettingsFile.
        int version = JsonSerializer.Deserialize<SchemaProbe>(json, JsonOptions)?.SchemaVersion
                      ?? 1;
        return version >= 3 ? JsonOptions : SchemaTwoJsonOptions;
    }

    private static JsonSerializerOptions WithSchemaTwoPresetNames(
        JsonSerializerOptions current)
    {
        // The copy constructor leaves the shared JsonOptions unchanged.
        var options = new JsonSerializerOptions(current);
        // Inserted first so it is chosen ahead of the general enum converter for GamePreset.
        options.Converters.Insert(0, new SchemaTwoPresetConverter());
        return options;
    }

    private void AppendRecoveryLog(string line)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_recoveryLogPath)!);
            // Each line starts with a round-trip UTC timestamp.
            File.AppendAllText(_recoveryLogPath,
                $"{DateTime.UtcNow:O} {line}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Failing to append the recovery note must not stop the launcher.
        }
    }

    public event Action? SettingsChanged;

    public void Save(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        WriteAtomic(_settingsPath, json);

        // Raised only after the file has been written, so a failed write raises no event.
        SettingsChanged?.Invoke();
    }

    public DownloadState LoadDownloadState()
    {
        if (!File.Exists(_downloadStatePath)) return new DownloadState();
        try
        {
            // Any failure here, not only parse errors, yields a fresh state.
            return JsonSerializer.Deserialize<DownloadState>(File.ReadAllText(_downloadStatePath), JsonOptions)
                   ?? new DownloadState();
        }
        catch { return new DownloadState(); }
    }

    public void SaveDownloadState(DownloadState state)
    {
        var json = JsonSerializer.Serialize(state, JsonOptions);
        WriteAtomic(_downloadStatePath, json);
    }

    private static void WriteAtomic(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file sits beside the target, and FileShare.None makes two overlapping writes to
        // the same path conflict.
        var temp = path + ".tmp";
        using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = Encoding.UTF8.GetBytes(contents);
            fs.Write(bytes, 0, bytes.Length);
            // Contents reach the disk before the move, so the target is replaced only by a fully
            // written file.
            fs.Flush(flushToDisk: true);
        }
        File.Move(temp, path, overwrite: true);
    }

    // Reads only the schema version of a settings document.
    private sealed class SchemaProbe
    {
        [JsonPropertyName("schemaVersion")]
        public int? SchemaVersion { get; set; }
    }

    private sealed class SchemaTwoPresetConverter : JsonConverter<Models.Games.GamePreset>
    {
        /// <summary>
        /// Built from default options with no naming policy, so it reads and writes the enum member
        /// names as they are.
        /// </summary>
        private static readonly JsonConverter<Models.Games.GamePreset> Current =
            (JsonConverter<Models.Games.GamePreset>)new JsonStringEnumConverter().CreateConverter(
                typeof(Models.Games.GamePreset), JsonSerializerOptions.Default)!;

        public override Models.Games.GamePreset Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // "Enhanced" in any letter case maps to Remastered, and any other token goes to the
            // standard enum converter.
            if (reader.TokenType == JsonTokenType.String
                && string.Equals(reader.GetString(),
                                 "Enhanced",
                                 StringComparison.OrdinalIgnoreCase))
            {
                return Models.Games.GamePreset.Remastered;
            }

            return Current.Read(ref reader, typeToConvert, options);
        }

        /// <summary>
        /// Writing always uses the current names.
        /// </summary>
        public override void Write(
            Utf8JsonWriter writer,
            Models.Games.GamePreset value,
            JsonSerializerOptions options)
            => Current.Write(writer, value, options);
    }
}
