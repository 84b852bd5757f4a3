using System.Text.RegularExpressions;
using BrabeVio.Models.Import;

namespace BrabeVio.Services.Import;

/// <summary>
/// Turns the extractor's output into one fraction of the whole run. The bar is split by stage:
/// extract 0-10%, decompile 10-35%, compile 35-100% (the parts a rebuild skips).
/// </summary>
/// <remarks>
/// The extract stage is weighed in bytes: each <c>Extracted &lt;file&gt; (&lt;n&gt; bytes)</c> line
/// adds its bytes against the image size. Decompile and compile are weighed in levels: each
/// distinct <c>.DGO</c>/<c>.CGO</c> name a stage prints counts one level against the level count.
/// An import starts with no level count; the levels its extract stage prints stand in for it.
/// A size or count of zero gives no estimate inside that stage, only its start.
/// </remarks>
public sealed class ImportProgressTracker
{
    private static readonly double[] StageStart = [0, 0.10, 0.35, 1];

    private static readonly Regex FileBytes = new(@"\((\d+) bytes\)", RegexOptions.Compiled);
    private static readonly Regex Level = new(@"\b[\w-]+\.[CD]GO\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly long _imageBytes;
    private readonly int _levelCount;
    private readonly HashSet<string> _extractedLevels = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _stageLevels = new(StringComparer.OrdinalIgnoreCase);
    // Progress<T> reports on the thread pool when there is no UI thread to post to.
    private readonly object _gate = new();
    private ExtractorStage _stage;
    private long _extractedBytes;
    private double _fraction;

    public ImportProgressTracker(long imageBytes, int levelCount)
    {
        _imageBytes = imageBytes;
        _levelCount = levelCount;
    }

    /// <summary>The whole run's share done, 0 to 1; it never goes back.</summary>
    public double Fraction
    {
        get { lock (_gate) return _fraction; }
    }

    public void Observe(ExtractorStage stage, string line)
    {
        lock (_gate)
        {
            // Each stage counts its own levels.
            if (stage != _stage)
                _stageLevels.Clear();
            _stage = stage;

            double within;
            if (stage == ExtractorStage.Extract)
            {
                if (FileBytes.Match(line) is { Success: true } bytes)
                    _extractedBytes += long.Parse(bytes.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                if (Level.Match(line) is { Success: true } extracted)
                    _extractedLevels.Add(extracted.Value);
                within = _imageBytes > 0 ? (double)_extractedBytes / _imageBytes : 0;
            }
            else
            {
                if (Level.Match(line) is { Success: true } level)
                    _stageLevels.Add(level.Value);
                int levels = _levelCount > 0 ? _levelCount : _extractedLevels.Count;
                within = levels > 0 ? (double)_stageLevels.Count / levels : 0;
            }

            int index = (int)stage;
            double at = StageStart[index] + (StageStart[index + 1] - StageStart[index]) * Math.Min(within, 1);
            _fraction = Math.Max(_fraction, at);
        }
    }
}
