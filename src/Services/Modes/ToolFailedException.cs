using System;
using System.Diagnostics.CodeAnalysis;
using BrabeVio.Helpers;
using BrabeVio.Models.Games;
using BrabeVio.Models.Modes;

namespace BrabeVio.Services.Modes;

/// <summary>A tool had to stop during a step of the upscale.</summary>
public sealed class ToolFailedException : Exception
{
    /// <summary>
    /// The step that was running when the tool stopped, used to name it in the failure message.
    /// </summary>
    public CutsceneStep Step { get; }

    public ToolFailedException(CutsceneStep step, string message) : base(message)
    {
        Step = step;
    }
}
