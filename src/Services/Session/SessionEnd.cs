using BrabeVio.Models.Session;

namespace BrabeVio.Services.Session;

/// <summary>
/// What is known about a session at the moment its game has exited and the
/// follow of its session journal has been stopped.
/// </summary>
public sealed record SessionEnd(SessionSnapshot Journal, TimeSpan? MonotonicLife);
