using DiscordRPC;
using BrabeVio.Models.Session;

namespace BrabeVio.Services;

public class DiscordService : IDiscordService
{
    // The launcher's configured Discord Application ID. An empty one makes
    // Initialize() a no-op, so every call is safe on a client compiled without it.
    public const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";

    private readonly string _applicationId;

    private DiscordRpcClient? _client;

    public DiscordService(string applicationId = ApplicationId)
    {
        _applicationId = applicationId;
    }

    public string? ConfiguredApplicationId => _applicationId;

    /// <summary>
    /// Any failure while starting the RPC client leaves _client null, so every later presence call
    /// returns silently instead of throwing.
    /// </summary>
    public void Initialize()
    {
        try
        {
            if (string.IsNullOrEmpty(_applicationId))
                return; // No configured app id; stay a silent no-op.

            _client = new DiscordRpcClient(_applicationId);
            _client.Initialize();
        }
        catch
        {
            _client = null;
        }
    }

    public void SetBrowsing()
    {
        // A local copy is taken so a concurrent Shutdown that clears _client cannot cause a null
        // dereference between the check and the call.
        var client = _client;
        if (client is null)
            return;

        client.SetPresence(new RichPresence
        {
            Details = "Browsing the launcher",
            Assets = new Assets
            {
                LargeImageKey = "logo",
                LargeImageText = "Talsabex",
            },
        });
    }

    /// <summary>
    /// The percent value is shown as given; it is not clamped.
    /// </summary>
    public void SetUpdating(int percent)
    {
        var client = _client;
        if (client is null)
            return;

        client.SetPresence(new RichPresence
        {
            Details = $"Updating client ({percent}%)",
            Assets = new Assets
            {
                LargeImageKey = "logo",
                LargeImageText = "Talsabex",
            },
        });
    }

    /// <summary>
    /// This is a no-op when the client was never initialised or has been shut down.
    /// </summary>
    public void SetSession(GamePresence presence)
        => _client?.SetPresence(Build(presence));

    // The exact Discord presence for a session (the body of SetSession). Extracted as a
    // pure function solely so the asset wiring itself stays regression-testable;
    // always goes through SetSession.
    internal static RichPresence Build(GamePresence presence)
        => new()
        {
            Details = presence.Details,
            State = presence.State,
            Timestamps = new Timestamps(presence.StartUtc),
            Assets = new Assets
            {
                LargeImageKey = "logo",
                LargeImageText = "Talsabex",
            },
        };

    /// <summary>
    /// Shutdown can be called more than once, and after it the presence setters do nothing.
    /// </summary>
    public void Shutdown()
    {
        _client?.Dispose();
        _client = null;
    }
}
