/*
 * Stores, reads and clears a DashScope test API key, base URL and workspace name in the credential
 * store, and can fill them from an Alibaba Cloud key CSV in the user's Downloads folder.
 * AutoConfigureFromDownloads chains the steps: FindLatestKeyCsvInDownloads picks a file, ParseCsv
 * reads its key,value lines, and Save writes the entries. Load needs only the API key entry, and a
 * missing base URL falls back to DefaultBaseUrl.
 */
using Lanvetec.Infrastructure.Security;

namespace Lanvetec.Infrastructure.AI;

/// <summary>
/// 阿里百炼/DashScope 测试 Key 的管理助手——存储、读取、清除。
/// 凭据名：Lanvetec/DashScope/Test（ApiKey）、…/BaseUrl、…/Workspace。
/// 支持从 Downloads 中读取阿里云 Key CSV 里的 DashScope/OpenAI 兼容字段。
/// </summary>
public sealed class DashScopeTestCredential
{
    public string ApiKey { get; }
    public string BaseUrl { get; }
    public string WorkspaceName { get; }

    private DashScopeTestCredential(string apiKey, string baseUrl, string workspaceName)
    { ApiKey = apiKey; BaseUrl = baseUrl; WorkspaceName = workspaceName; }

    public static bool IsConfigured =>
        CredentialManager.Exists("Lanvetec/DashScope/Test");

    public static DashScopeTestCredential? Load()
    {
        var key = CredentialManager.Read("Lanvetec/DashScope/Test");
        // Without the key entry nothing is returned, even if the base URL or workspace entries
        // still exist.
        if (string.IsNullOrWhiteSpace(key)) return null;
        var url = CredentialManager.Read("Lanvetec/DashScope/Test/BaseUrl");
        if (string.IsNullOrWhiteSpace(url)) url = DefaultBaseUrl;
        var ws = CredentialManager.Read("Lanvetec/DashScope/Test/Workspace");
        return new DashScopeTestCredential(key, url, ws);
    }

    public static bool Save(DashScopeTestCredential cred)
    {
        // The &= operator does not short-circuit, so each later entry is still written after an
        // earlier write fails, and the result is true only if every attempted write succeeds.
        var ok = CredentialManager.Save("Lanvetec/DashScope/Test", cred.ApiKey, "lanvetec");
        ok &= CredentialManager.Save("Lanvetec/DashScope/Test/BaseUrl", cred.BaseUrl, "lanvetec");
        if (!string.IsNullOrEmpty(cred.WorkspaceName))
            ok &= CredentialManager.Save("Lanvetec/DashScope/Test/Workspace", cred.WorkspaceName, "lanvetec");
        return ok;
    }

    public static bool Delete()
    {
        // The result reflects only the deletion of the main key entry; the two side entries are
        // removed first and their outcomes are ignored.
        CredentialManager.Delete("Lanvetec/DashScope/Test/BaseUrl");
        CredentialManager.Delete("Lanvetec/DashScope/Test/Workspace");
        return CredentialManager.Delete("Lanvetec/DashScope/Test");
    }

    /// <summary>脱敏显示 Key；未配置时返回空串。</summary>
    public static string MaskedKey
    {
        get
        {
            if (!IsConfigured) return "";
            return CredentialManager.Mask(CredentialManager.Read("Lanvetec/DashScope/Test") ?? "");
        }
    }

    /// <summary>默认百炼 OpenAI 兼容端点——CSV 里没有时作为兜底。</summary>
    public const string DefaultBaseUrl = "https://dashscope.aliyuncs.com/compatible-mode/v1";

    // ───────────── CSV 解析 ─────────────

    /// <summary>
    /// 阿里云 Key CSV 的解析结果：每行一对 key,value，key 忽略大小写，空行与多余空格、引号会被忽略。
    /// </summary>
    public sealed class CsvContent
    {
        public string? ApiKey { get; set; }
        public string? OpenAiCompatibleUrl { get; set; }
        public string? DashScopeUrl { get; set; }
        public string? ApiHost { get; set; }
        public string? WorkspaceName { get; set; }
        public bool LooksLikeDashScopeKey => !string.IsNullOrWhiteSpace(ApiKey) && ApiKey.StartsWith("sk-");
    }

    public static CsvContent ParseCsv(string path)
    {
        var result = new CsvContent();
        try
        {
            var lines = File.ReadAllLines(path);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0) continue;
                // The line is split at the first comma, so a value containing commas stays whole;
                // lines without a comma, or starting with one, are skipped.
                var comma = line.IndexOf(',');
                if (comma <= 0) continue;
                var k = line[..comma].Trim().Trim('"');
                var v = line[(comma + 1)..].Trim().Trim('"');
                // Example: the line "WorkspaceName", "demo" trims to key WorkspaceName and value
                // demo, which lowercases to the workspacename case. Unknown keys are ignored, and
                // a later line for the same key overwrites an earlier one.
                switch (k.ToLowerInvariant())
                {
                    case "apikey": result.ApiKey = v; break;
                    case "openaicompatible": result.OpenAiCompatibleUrl = v; break;
                    case "dashscope": result.DashScopeUrl = v; break;
                    case "apihost": result.ApiHost = v; break;
                    case "workspacename": result.WorkspaceName = v; break;
                }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// 扫描 Downloads 找含 DashScope Key 的 CSV：优先文件名含 apiKey 的，按修改时间从新到旧；返回第一个可用的路径。
    /// </summary>
    public static string? FindLatestKeyCsvInDownloads()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (!Directory.Exists(downloads)) return null;
        var csvs = Directory.EnumerateFiles(downloads, "*.csv")
            .Select(f => new FileInfo(f))
            .Where(fi => fi.Name.Contains("apiKey", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(fi => fi.LastWriteTime)
            .ToList();
        // The broader scan runs only when no file name contains apiKey; if named files exist but
        // none holds an sk- key, the method returns null.
        if (csvs.Count == 0)
        {
            // 兜底：任何 CSV 里含 sk- 的也算
            csvs = Directory.EnumerateFiles(downloads, "*.csv")
                .Select(f => new FileInfo(f))
                .OrderByDescending(fi => fi.LastWriteTime)
                .Take(20)   // 限制扫描范围避免读太深
                .ToList();
        }
        foreach (var fi in csvs)
        {
            // Files are tried newest first, so the most recently written file with an sk- key
            // wins.
            try { if (ParseCsv(fi.FullName).LooksLikeDashScopeKey) return fi.FullName; } catch { }
        }
        return null;
    }

    /// <summary>
    /// 从最新的阿里云 Key CSV 自动配置 DashScope 测试凭据。
    /// 返回 (csv 文件路径, 凭据)，保存失败时凭据为 null；没有可用 CSV 返回 null。
    /// </summary>
    public static (string csvPath, DashScopeTestCredential? cred)? AutoConfigureFromDownloads()
    {
        var csv = FindLatestKeyCsvInDownloads();
        if (csv is null) return null;
        var content = ParseCsv(csv);
        if (!content.LooksLikeDashScopeKey) return null;
        // A trailing slash on the CSV URL is removed before saving.
        var url = !string.IsNullOrWhiteSpace(content.OpenAiCompatibleUrl)
            ? content.OpenAiCompatibleUrl!.TrimEnd('/')
            : DefaultBaseUrl;
        var cred = new DashScopeTestCredential(content.ApiKey!, url, content.WorkspaceName);
        var saved = Save(cred);
        // The CSV path is returned even when saving fails, paired with a null credential.
        return (csv, saved ? cred : null);
    }
}
