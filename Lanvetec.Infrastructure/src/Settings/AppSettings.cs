/*
 * Holds user preferences as a plain property bag and persists it through SettingsStore as indented
 * JSON. By default the file is settings.json in a Lanvetec folder under the roaming
 * application-data directory. Load never throws: a missing file, an unreadable file, invalid JSON
 * or a JSON null each yield a fresh AppSettings with its defaults, and Save swallows every write
 * error. Several settings pair a [JsonIgnore] Raw member with a public property whose getter
 * returns a fixed literal, so the file always receives that literal while a loaded value survives
 * only in memory.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvetec.Infrastructure.Settings;

/// <summary>应用持久化设置（用户级，存于 %APPDATA%\Lanvetec\settings.json）。</summary>
public sealed class AppSettings
{
    public string RootPath { get; set; } = "";
    public string WorkArchiveRootPath { get; set; } = "";
    [JsonIgnore]
    public string AiProviderRaw { get; set; } = "http";
    [JsonIgnore]
    public string BackendUrlRaw { get; set; } = "https://archive.vendor.example";
    /// <summary>
    /// The getter ignores AiProviderRaw, so serialization always writes the literal and readers
    /// never see a file value. Deserialization still calls the setter, which parks the loaded value
    /// in AiProviderRaw; that member is not saved back.
    /// </summary>
    public string AiProvider
    {
        get => "http";
        set => AiProviderRaw = value;
    }
    public string AiTextModel { get; set; } = "qwen-plus";
    public string AiVisionModel { get; set; } = "qwen-vl-plus";
    /// <summary>登录/Billing 基地址。</summary>
    public string BackendUrl
    {
        get => "https://archive.vendor.example";
        set => BackendUrlRaw = value;
    }
    public string PaymentBaseUrl { get; set; } = "https://archive.vendor.example";
    [JsonIgnore]
    public bool DevModeRaw { get; set; }
    /// <summary>
    /// Reads are always false; a stored true is kept in DevModeRaw for the process lifetime only,
    /// because that member carries [JsonIgnore].
    /// </summary>
    public bool DevMode
    {
        get => false;
        set => DevModeRaw = value;
    }
    [JsonIgnore]
    public bool DevModeUnlockedRaw { get; set; }
    public bool DevModeUnlocked
    {
        get => false;
        set => DevModeUnlockedRaw = value;
    }
    public bool DeveloperUnlimitedAi { get; set; } = true;
    public string DeviceId { get; set; } = "";
    public string Theme { get; set; } = "system"; // light / dark / system
    public bool UpdateDismissed { get; set; }
    public bool LegacyBindPrompted { get; set; }
    public bool LegacyBindDismissed { get; set; }
    [JsonIgnore]
    public bool DevBypassLoginRaw { get; set; }

    // ── 氡辰工作室全局登录 ──
    public string AuthBaseUrl { get; set; } = "https://www.vendor.example";
    public string StudioHomeUrl { get; set; } = "https://www.vendor.example/";
    public string StudioProductsUrl { get; set; } = "https://www.vendor.example/products";
    public string RegisterUrl { get; set; } = "https://www.vendor.example/register";
    public string ForgotPasswordUrl { get; set; } = "https://www.vendor.example/forgot-password";
    public string RechargeUrl { get; set; } = "https://www.vendor.example/credits";
    public string SupportEmail { get; set; } = "support@vendor.example";
    /// <summary>
    /// Reads are always false; DevBypassLoginRaw receives the loaded value but is never written
    /// back to the file.
    /// </summary>
    public bool DevBypassLogin
    {
        get => false;
        set => DevBypassLoginRaw = value;
    }
    public string AccountDisplayName { get; set; } = "";
    public string AccountIdentifier { get; set; } = "";
    public string StudioUserId { get; set; } = "";
    // ── 自动更新 ──
    public string UpdateLastCheckAt { get; set; } = "";
    public string UpdateLastPromptedVersion { get; set; } = "";
    public int UpdateCheckIntervalHours { get; set; } = 24;
}

public sealed class SettingsStore
{
    /// <summary>
    /// One shared options instance keeps the file indented. Load deserializes with default options,
    /// which match property names case-sensitively, so a hand-edited "rootPath" key would be
    /// ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };
    private readonly string _path;

    public SettingsStore()
    {
        // Creating the folder up front lets Save write without a missing-directory failure;
        // CreateDirectory does nothing when the folder already exists.
        var dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Lanvetec");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "settings.json");
    }
    /// <summary>
    /// This overload creates no directory, so if the parent folder is missing, Save's catch hides
    /// the failure and nothing is written.
    /// </summary>
    public SettingsStore(string path) => _path = path;

    public AppSettings Load()
    {
        try
        {
            // A file containing just "null" deserializes to null, and ?? replaces it with
            // defaults; any read or JSON exception falls to the catch below.
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public void Save(AppSettings s)
    {
        // Errors such as a locked file or a denied path are discarded, so callers get no signal
        // that the settings were not persisted.
        try { File.WriteAllText(_path, JsonSerializer.Serialize(s, Opts)); } catch { }
    }
}
