/*
 * Models the JSON release catalog and fetches it from {base}/api/releases with a dedicated
 * HttpClient. StudioReleaseService calls the base-URL delegate on every request, so a changed
 * setting applies to the next call without rebuilding the service. A non-success status throws,
 * while an empty or JSON-null body becomes an empty manifest. ReleaseManifest.FindWindowsAntongxue
 * then selects a single entry from the product list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Lanvetec.Infrastructure.Studio;

public sealed class ReleaseProduct
{
    [JsonPropertyName("product_code")] public string ProductCode { get; set; } = "";
    [JsonPropertyName("platform")]     public string Platform { get; set; } = "";
    [JsonPropertyName("channel")]      public string Channel { get; set; } = "";
    [JsonPropertyName("latest_version")] public string LatestVersion { get; set; } = "";
    /// <summary>
    /// Nullable so an absent or null field stays null instead of reading as 0.
    /// </summary>
    [JsonPropertyName("version_code")] public long? VersionCode { get; set; }
    [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("sha256")]       public string Sha256 { get; set; } = "";
    [JsonPropertyName("size_bytes")]   public long? SizeBytes { get; set; }
    [JsonPropertyName("published_at")] public string PublishedAt { get; set; } = "";
    [JsonPropertyName("release_notes")] public string ReleaseNotes { get; set; } = "";
    [JsonPropertyName("minimum_supported_version")] public string MinimumSupportedVersion { get; set; } = "";
    [JsonPropertyName("store_url")]    public string StoreUrl { get; set; } = "";
    [JsonPropertyName("update_policy")] public string UpdatePolicy { get; set; } = "";
    [JsonPropertyName("status")]       public string Status { get; set; } = "";
}

public sealed class ReleaseManifest
{
    [JsonPropertyName("products")] public List<ReleaseProduct> Products { get; set; } = [];
    /// <summary>
    /// Returns the first entry whose product code and platform both match, ignoring case. Channel
    /// and status are not checked, so when several entries match, list order decides: a "beta"
    /// entry listed ahead of a "stable" one wins.
    /// </summary>
    public ReleaseProduct? FindWindowsAntongxue()
    {
        foreach (var p in Products)
            if (string.Equals(p.ProductCode, "antongxue", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(p.Platform, "windows", StringComparison.OrdinalIgnoreCase))
                return p;
        return null;
    }
}

public sealed class StudioReleaseService
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly Func<string> _baseUrlProvider;
    private readonly HttpClient _http;

    public StudioReleaseService(Func<string> baseUrlProvider)
    {
        _baseUrlProvider = baseUrlProvider;
        // With cookies disabled, no session state carries from one request to the next; gzip and
        // deflate replies are decompressed transparently.
        var handler = new HttpClientHandler { UseCookies = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
        // After 15 seconds a request is cancelled, and HttpClient raises that as a
        // TaskCanceledException to the caller.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("AnTongXue-Windows/1.0 (FenrolinStudio archive)");
    }

    private string BaseUrl => _baseUrlProvider().TrimEnd('/');

    public async Task<ReleaseManifest> GetManifestAsync(CancellationToken ct = default)
    {
        var resp = await _http.GetAsync($"{BaseUrl}/api/releases", ct);
        // Throws HttpRequestException on any non-2xx status; nothing here catches it.
        resp.EnsureSuccessStatusCode();
        var raw = await resp.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(raw)) return new ReleaseManifest();
        // Malformed JSON makes Deserialize throw JsonException to the caller, unlike the settings
        // loader.
        return JsonSerializer.Deserialize<ReleaseManifest>(raw, JsonOpts) ?? new ReleaseManifest();
    }
}
