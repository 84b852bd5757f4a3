namespace BrabeVio.Models.Modes;

/// <summary>
/// One cutscene made ready to convert: the name a mode asked for, the game file it comes from, that file's
/// size, and where its converted copy will live.
/// </summary>
public sealed record CutsceneClip(string Name, string SourcePath, long SourceBytes, string OutputPath);
