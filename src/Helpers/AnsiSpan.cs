namespace BrabeVio.Helpers;

/// <summary>A run of text sharing one foreground colour and weight; a null colour means the default.</summary>
public readonly record struct AnsiSpan(string Text, AnsiColor? Foreground, bool Bold);
