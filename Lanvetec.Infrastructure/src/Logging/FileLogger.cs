/*
 * Appends timestamped, level-tagged lines to a single log file in the given folder, serializing
 * writes through a lock and swallowing any I/O error so logging never throws.
 */
using System;
using System.IO;
using System.Text;

namespace Lanvetec.Infrastructure.Logging;

/// <summary>极简文件日志，零依赖；线程安全。</summary>
public sealed class FileLogger : IDisposable
{
    private readonly object _lock = new();
    private readonly string _dir;
    private readonly string _path;

    public FileLogger(string logDir)
    {
        _dir = logDir;
        Directory.CreateDirectory(logDir);
        // The file name comes from the local date at construction, so one instance keeps writing
        // to that day's file.
        _path = Path.Combine(logDir, $"lanvetec-{DateTime.Now:yyyyMMdd}.log");
    }

    public void Info(string msg) => Write("INFO", msg);
    public void Warn(string msg) => Write("WARN", msg);
    /// <summary>
    /// Only the exception type and message are kept, never the stack trace.
    /// </summary>
    public void Error(string msg, Exception? ex = null) =>
        Write("ERROR", ex is null ? msg : $"{msg} | {ex.GetType().Name}: {ex.Message}");

    private void Write(string level, string msg)
    {
        try
        {
            lock (_lock)
            {
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {msg}{Environment.NewLine}";
                // The file is opened and closed on every call, so there is no handle to release.
                File.AppendAllText(_path, line, Encoding.UTF8);
            }
        }
        catch { /* 日志失败绝不影响主流程 */ }
    }

    public string LogDirectory => _dir;
    /// <summary>
    /// Empty because the class holds no open resources.
    /// </summary>
    public void Dispose() { }
}
