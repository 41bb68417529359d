/*
 * Keeps secrets in one JSON file that maps target names to entries. Every public call takes the
 * same lock and reloads the whole file, and each write replaces the whole file, so within this
 * process no call sees a half-applied change. A missing or unreadable file behaves as an empty
 * store, so a Save after corruption rewrites the file with only the new entry.
 */
using System.IO;
using System.Text.Json;

namespace Lanvetec.Infrastructure.Security;

/// <summary>
/// 本机密钥存储：按目标名（如 "Lanvetec/DashScope/Test"）保存一条机密及其用户名。
/// 存于 %APPDATA%\Lanvetec\credentials.json；在 Linux/macOS 上文件权限只留给当前用户。
/// </summary>
public static class CredentialManager
{
    private static readonly object Lock = new();

    private sealed class Entry
    {
        public string Secret { get; set; } = "";
        public string? UserName { get; set; }
    }

    /// <summary>
    /// The path is rebuilt from the platform's application-data folder on each use.
    /// </summary>
    private static string StorePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanvetec", "credentials.json");

    public static string? Read(string target)
    {
        lock (Lock) return Load().TryGetValue(target, out var e) ? e.Secret : null;
    }

    public static bool Exists(string target)
    {
        lock (Lock) return Load().ContainsKey(target);
    }

    /// <summary>保存（覆盖）一条机密；写盘失败返回 false。</summary>
    public static bool Save(string target, string secret, string? userName)
    {
        lock (Lock)
        {
            var all = Load();
            all[target] = new Entry { Secret = secret ?? "", UserName = userName };
            return Store(all);
        }
    }

    /// <summary>删除一条机密；原本没有或写盘失败返回 false。</summary>
    public static bool Delete(string target)
    {
        lock (Lock)
        {
            var all = Load();
            // Remove runs first, so a target that is not there returns false without rewriting the
            // file.
            return all.Remove(target) && Store(all);
        }
    }

    /// <summary>只露出首尾各 4 个字符（短于 10 个字符的全部打码），供界面显示。</summary>
    public static string Mask(string secret)
    {
        if (string.IsNullOrEmpty(secret)) return "";
        // For example, the 12-character "abcd1234wxyz" shows as "abcd****wxyz", and a 9-character
        // secret becomes nine asterisks.
        if (secret.Length < 10) return new string('*', secret.Length);
        return secret[..4] + new string('*', secret.Length - 8) + secret[^4..];
    }

    private static Dictionary<string, Entry> Load()
    {
        try
        {
            if (File.Exists(StorePath))
                return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(StorePath)) ?? new();
        }
        catch (Exception) { /* 损坏的文件按空存储处理 */ }
        return new();
    }

    private static bool Store(Dictionary<string, Entry> all)
    {
        try
        {
            var path = StorePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(all));
            // Permissions are narrowed after the write; an exception from this step also makes
            // Save return false.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return true;
        }
        catch (Exception) { return false; }
    }
}
