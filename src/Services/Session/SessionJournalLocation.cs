using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace BrabeVio.Services.Session;

/// <summary>
/// Where a session runtime's journal and IPC live, decided before the runtime
/// starts.
///
/// The local folder is resolved the way the runtime resolves it from its own
/// <c>--portable</c> and <c>--local-path</c> arguments, so the two agree on
/// which file the journal is written to.
/// </summary>
public sealed record SessionJournalLocation(
    string FilePath,
    string PipeName)
{
    public const string PipePrefix = "talsabex-session-";

    public static SessionJournalLocation For(int pid, IReadOnlyList<string> gkArguments,
        string gkDirectory, string localAppData)
    {
        // The journal lives under "Talsabex/session" in whichever root the runtime picked, so both
        // sides compute the same path from the same arguments.
        var local = Path.Combine(LocalRoot(gkArguments, gkDirectory, localAppData), "Talsabex");

        // Naming by process id keeps two runtimes running at once from sharing a journal or a
        // pipe.
        var file = $"{pid}.jsonl";

        return new SessionJournalLocation(
            Path.Combine(local, "session", file),
            $"{PipePrefix}{pid}");
    }

    /// <summary>The directory the runtime roots the local folder at.</summary>
    private static string LocalRoot(IReadOnlyList<string> gkArguments,
        string gkDirectory, string localAppData)
    {
        string? localPath = null;
        bool portable = false;

        for (int i = 0; i < gkArguments.Count; i++)
        {
            var arg = gkArguments[i];
            if (arg == "--")
            {
                // Everything after gk's own flags goes to the game.
                break;
            }

            if (arg == "--portable")
            {
                portable = true;
            }
            else if (arg == "--local-path" && i + 1 < gkArguments.Count)
            {
                // The value is consumed so it is never read as a flag; a trailing "--local-path"
                // without a value is ignored.
                localPath = gkArguments[++i];
            }
            else if (arg.StartsWith("--local-path=", StringComparison.Ordinal))
            {
                // When both forms or repeats appear, the last one wins.
                localPath = arg["--local-path=".Length..];
            }
        }

        // Portable beats any local path, wherever it appears in the arguments.
        if (portable)
        {
            return gkDirectory;
        }

        if (!string.IsNullOrEmpty(localPath))
        {
            // A relative path resolves against the gk directory, not the launcher's working
            // directory.
            return Path.GetFullPath(localPath, gkDirectory);
        }

        return localAppData;
    }

    /// <summary>
    /// The folder <c>%LOCALAPPDATA%</c> points at, falling back to the local
    /// application data special folder.
    /// </summary>
    public static string LocalAppData()
    {
        var env = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (!string.IsNullOrEmpty(env))
        {
            return env;
        }

        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
}
