/*
 * The serializable shape of a saved login session: the base URL it belongs to and its cookies as
 * name/value pairs with an HttpOnly flag, mapped to camelCase JSON keys through JsonPropertyName.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanvetec.Infrastructure.Settings;

namespace Lanvetec.Infrastructure.Studio;

public sealed class StudioCookie
{
    [JsonPropertyName("name")]     public string Name { get; set; } = "";
    [JsonPropertyName("value")]    public string Value { get; set; } = "";
    [JsonPropertyName("httpOnly")] public bool HttpOnly { get; set; }
}

public sealed class StudioSessionCredential
{
    [JsonPropertyName("baseUrl")] public string BaseUrl { get; set; } = "";
    [JsonPropertyName("cookies")] public List<StudioCookie> Cookies { get; set; } = [];
}
