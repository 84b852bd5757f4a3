using System.IO;

namespace BrabeVio.Helpers;

/// <summary>
/// Where crash logs go: the legacy data folder's "logs" while that folder still exists and its migration has not
/// run, the current data folder's "logs" afterwards.
/// </summary>
internal sealed class CrashLogFolder
{
    private readonly string _legacyRoot;
    private readonly string _root;
    /// <summary>
    /// Volatile because the getter may run on a crashing thread while another thread sets the flag.
    /// </summary>
    private volatile bool _migrationHasRun;

    public CrashLogFolder(string legacyRoot, string root)
    {
        _legacyRoot = legacyRoot;
        _root = root;
    }

    public string Current
    {
        get
        {
            // Once the legacy folder is gone, logs go to the current root even if migration was
            // never reported.
            if (_migrationHasRun || !Directory.Exists(_legacyRoot))
            {
                return Path.Combine(_root, "logs");
            }
            return Path.Combine(_legacyRoot, "logs");
        }
    }

    public void MigrationHasRun()
    {
        _migrationHasRun = true;
    }
}
