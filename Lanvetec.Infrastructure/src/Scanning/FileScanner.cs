/*
 * Reconciles the files table with what is on disk under one root folder. ScanAsync lists the files
 * once, then decides for each one, from its database row, size, modified time truncated to seconds
 * and SHA-256, whether to insert, refresh, reset or skip it, adding every touched id to seen.
 * After the loop, rows that were not seen are marked deleted, and only after that are new
 * same-content files judged duplicates, so a moved file is not counted as a copy of its own old
 * path. The totals in the result come from the database's stats at the end.
 */
using System.IO;
using System.Security.Cryptography;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Forms;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.Scanning;

/// <summary>
/// 遍历档案根目录，把文件登记进 files 表：新文件记为 INDEXED（待分析），内容变化的文件重置为 INDEXED，
/// 与已有文件内容相同的记为 DUPLICATE，不支持的类型记为 IGNORED，不再存在的文件标记删除。
/// 编辑器临时文件与隐藏文件不登记。
/// </summary>
public sealed class FileScanner : IFileScanner
{
    private readonly ArchiveDatabase _db;
    private readonly FileLogger _log;

    public FileScanner(ArchiveDatabase db, FileLogger log)
    {
        _db = db;
        _log = log;
    }

    public async Task<ScanResult> ScanAsync(string rootPath, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        if (!Directory.Exists(rootPath)) throw new DirectoryNotFoundException("档案目录不存在：" + rootPath);
        var supported = new HashSet<string>(AppConfig.SupportedExtensions, StringComparer.OrdinalIgnoreCase);
        var result = new ScanResult();
        // Paths are collected up front so the total is known for TotalFiles and progress before
        // any hashing starts; inaccessible directories are skipped instead of failing the scan.
        var paths = Directory.EnumerateFiles(rootPath, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Where(p => !TransientFileFilter.ShouldIgnore(Path.GetFileName(p)))
            .ToList();
        result.TotalFiles = paths.Count;
        // seen collects the file ids met in this scan for the removal pass; sameContent defers
        // duplicate decisions until rows for vanished files have been marked deleted.
        var seen = new HashSet<long>();
        var sameContent = new List<(long Id, string Sha)>();

        for (var i = 0; i < paths.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var full = paths[i];
            var rel = Path.GetRelativePath(rootPath, full);
            try
            {
                var info = new FileInfo(full);
                var ext = info.Extension.ToLowerInvariant();
                // Truncated to whole seconds to match stored values, e.g. 12:00:05.734 becomes
                // 12:00:05, so an unchanged file still passes the equality check below and is not
                // rehashed.
                var modified = TrimToSeconds(info.LastWriteTime);
                var existing = _db.GetFileByRelativePath(rel);
                // A row that was marked deleted and reappears has its evidence-missing mark
                // cleared first, even if its type is now unsupported.
                if (existing is { Deleted: true }) _db.ClearEvidenceSourceMissing(existing.FileId);
                if (!supported.Contains(ext))
                {
                    result.Ignored++;
                    if (existing == null)
                        seen.Add(_db.InsertFile(NewFile(rel, info, ext, modified, null, FileStatus.IGNORED)));
                    else { seen.Add(existing.FileId); _db.UpdateFileSeen(existing.FileId); }
                    continue;
                }

                // The fast path skips hashing only when a hash is already stored; a row without
                // Sha256 is always hashed.
                if (existing != null && existing.Size == info.Length && existing.ModifiedAt == modified && existing.Sha256 != null)
                {
                    // 大小与修改时间都没变：视为未变化，只刷新"最后一次看到"。
                    seen.Add(existing.FileId);
                    _db.UpdateFileSeen(existing.FileId);
                    continue;
                }

                var sha = await HashAsync(full, ct);
                if (existing != null)
                {
                    seen.Add(existing.FileId);
                    // Same hash on a live row only refreshes the seen time. A deleted row with the
                    // same hash falls through, is counted as Changed and is reset to INDEXED.
                    if (existing.Sha256 == sha && !existing.Deleted) { _db.UpdateFileSeen(existing.FileId); continue; }
                    _db.UpdateFileMeta(existing.FileId, sha, info.Length, modified, FileStatus.INDEXED);
                    _db.UpdateFileSeen(existing.FileId);
                    result.Changed++;
                    continue;
                }

                // The new row is inserted as INDEXED even when another row has the same hash;
                // whether it becomes DUPLICATE is decided after the removal pass.
                var original = _db.GetFileBySha(sha);
                var id = _db.InsertFile(NewFile(rel, info, ext, modified, sha, FileStatus.INDEXED));
                seen.Add(id);
                if (original != null) sameContent.Add((id, sha));
                else result.Added++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 被占用或无权读取的文件本次跳过，下次扫描再试。
                _log.Warn($"扫描跳过 {rel}：{ex.Message}");
            }
            finally
            {
                // Reported in finally so that skipped and failed files still advance the counter,
                // which runs from 1 to Total.
                progress?.Report(new ScanProgress { Current = i + 1, Total = paths.Count });
            }
        }

        // Every row returned by GetFiles(false) whose id was not seen in this scan is marked
        // deleted and its evidence marked as missing.
        foreach (var gone in _db.GetFiles(false).Where(f => !seen.Contains(f.FileId)))
        {
            _db.UpdateFileSeen(gone.FileId, deleted: true);
            _db.MarkEvidenceSourceMissing(gone.FileId);
            result.Removed++;
        }
        // 同内容的文件在本次扫描中都已消失（文件被移动）时，新路径不算重复，按新文件分析。
        foreach (var (id, sha) in sameContent)
        {
            // The hash lookup is repeated after removals; if it now returns a different row, the
            // new file becomes a duplicate of that row, and if it returns the new row itself or
            // nothing, the file counts as Added.
            var original = _db.GetFileBySha(sha);
            if (original != null && original.FileId != id)
            {
                _db.SetDuplicate(id, original.FileId);
                result.Duplicates++;
            }
            else result.Added++;
        }
        // 扫描后索引里的文件数与待理解数（首页据此决定是否开始自动整理）。
        var stats = _db.GetFileStats();
        result.IndexedFiles = stats.Indexed;
        result.PendingAnalysis = stats.NeedingAnalysis;
        _log.Info($"扫描完成 {rootPath}：新增 {result.Added}，变化 {result.Changed}，移除 {result.Removed}，重复 {result.Duplicates}，忽略 {result.Ignored}");
        return result;
    }

    private static ArchiveFile NewFile(string rel, FileInfo info, string ext, DateTime modified, string? sha, FileStatus status) => new()
    {
        RelativePath = rel,
        Filename = info.Name,
        Extension = ext,
        Size = info.Length,
        ModifiedAt = modified,
        Sha256 = sha,
        Status = status,
    };

    /// <summary>数据库里修改时间只存到秒，比较前先截到秒。</summary>
    private static DateTime TrimToSeconds(DateTime t) => new(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, t.Kind);

    /// <summary>
    /// FileShare.ReadWrite lets a file that another program holds open for writing still be read;
    /// the result is 64 lowercase hex characters.
    /// </summary>
    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, useAsync: true);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
