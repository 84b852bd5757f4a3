using System;
using System.Collections.Generic;
using BrabeVio.Models.Import;

namespace BrabeVio.Services.Import;

/// <summary>
/// Builds the extractor's argument vector. Every value is its own element, so a path with a
/// space in it arrives as one argument and nothing is spliced into one shell string.
/// </summary>
public static class ExtractorArguments
{
    public const string ExtractorExe = "extractor.exe";

    /// <summary>The arguments for one of the three stages.</summary>
    public static IReadOnlyList<string> Build(ExtractorStage stage, DiscImportRequest request)
    {
        // Every stage's vector begins with its input path, the disc image or the extracted folder.
        var arguments = new List<string>();

        switch (stage)
        {
            case ExtractorStage.Extract:
                // The extract stage reads the disc image itself; the later stages read the
                // extracted folder instead.
                arguments.Add(request.DiscImagePath);
                arguments.Add("-g");
                arguments.Add(request.Game.RuntimeName);
                arguments.Add("-e");
                arguments.Add("-v");
                break;
            case ExtractorStage.Decompile:
                arguments.Add(request.IsoDataDirectory);
                arguments.Add("-f");
                arguments.Add("-g");
                arguments.Add(request.Game.RuntimeName);
                arguments.Add("-d");
                break;
            case ExtractorStage.Compile:
                arguments.Add(request.IsoDataDirectory);
                arguments.Add("-f");
                arguments.Add("-g");
                arguments.Add(request.Game.RuntimeName);
                arguments.Add("-c");
                break;
            default:
                throw new System.ArgumentOutOfRangeException(nameof(stage), stage, "Unknown extractor stage");
        }

        // Added for every stage, so all three work against the same project folder.
        arguments.Add("--proj-path");
        arguments.Add(request.ProjectPath);
        return arguments;
    }
}
