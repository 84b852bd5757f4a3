using System.Net.Http;
using System.Net.Http.Json;
using BrabeVio.Models;

namespace BrabeVio.Services;

public class ApiService : IApiService
{
    private readonly HttpClient _http;

    // Where the site's own same-origin paths (e.g. /logos/) resolve. Kept separate from
    // _http.BaseAddress because the launcher's API base can live on a different host.
    // Null in tests / for callers that only use absolute URLs.
    private readonly Uri? _siteBaseAddress;

    public ApiService(HttpClient http, Uri? siteBaseAddress = null)
    {
        _http = http;
        _siteBaseAddress = siteBaseAddress;
    }

    /// <summary>
    /// The site base wins when set; otherwise image paths resolve against the HTTP client's base
    /// address.
    /// </summary>
    private Uri? ImageBase => _siteBaseAddress ?? _http.BaseAddress;

    // Resolve a (possibly relative) site-relative image url from the API against the site
    // root so the browser can actually fetch it. Absolute urls and already-resolved external
    // urls pass through unchanged.
    internal static string? ResolveImageUrl(string? url, Uri? apiBaseAddress)
    {
        // Blank or whitespace-only urls come back as null, so callers never resolve an empty image
        // path.
        if (string.IsNullOrWhiteSpace(url))
            return null;
        // Absolute urls, including those on other hosts, are returned unchanged.
        if (Uri.TryCreate(url, UriKind.Absolute, out _))
            return url;
        if (apiBaseAddress is null)
            return url;
        return new Uri(new Uri(apiBaseAddress.GetLeftPart(UriPartial.Authority)), url).ToString();
    }

    public Task<ClientManifest?> GetManifestAsync(string manifestUrl, CancellationToken ct = default)
        => FetchExternalAsync<ClientManifest>(manifestUrl, ct);

    public Task<ModManifest?> GetModManifestAsync(string modUrl, CancellationToken ct = default)
        => FetchExternalAsync<ModManifest>(modUrl, ct);

    /// <summary>
    /// Unlike the manifest fetches, this throws on a non-success status.
    /// </summary>
    public async Task<string> GetTextAsync(string url, CancellationToken ct = default)
    {
        using var response = await _http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// Any failure, whether a non-success status, a network error or bad JSON, yields null instead
    /// of throwing, but cancellation also lands here and comes back as null.
    /// </summary>
    private async Task<T?> FetchExternalAsync<T>(string url, CancellationToken ct) where T : class
    {
        try
        {
            var response = await _http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                return null;
            var json = await response.Content.ReadAsStringAsync(ct);
            return System.Text.Json.JsonSerializer.Deserialize<T>(json);
        }
        catch
        {
            return null;
        }
    }
}
