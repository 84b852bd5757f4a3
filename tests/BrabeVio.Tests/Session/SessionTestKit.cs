using BrabeVio.Models.Session;

namespace BrabeVio.Tests.Session;

static class Journal
{
    /// <summary>One journal line as the runtime writes it, parsed.</summary>
    public static SessionLine Line(long t, string ev, string sid, long? pid = null, string? extra = null)
        => SessionLine.Parse($$"""{"t":{{t}},"ev":"{{ev}}","sid":"{{sid}}"{{(pid is null ? "" : $",\"v\":1,\"pid\":{pid}")}}{{extra}}}""")!;
}
