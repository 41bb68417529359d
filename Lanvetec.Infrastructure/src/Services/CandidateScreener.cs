/*
 * Classifies an archive file for smart organizing with one ordered list of checks. TierOf and
 * ToCandidate both go through ExcludedReason, so a file's tier and its shown reason always agree,
 * and an eligible file has an empty reason.
 */
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Services;

/// <summary>
/// 候选筛选：一份档案文件能否交给智能整理。支持的类型、未删除、未被忽略/判重/跳过、且不超过 50MB 的为 Eligible，
/// 其余为 Excluded。
/// </summary>
public static class CandidateScreener
{
    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes; a file of exactly that size is still eligible.
    /// </summary>
    private const long MaxBytes = 50L * 1024 * 1024;

    public static CandidateTier TierOf(ArchiveFile f) => ExcludedReason(f) is null ? CandidateTier.Eligible : CandidateTier.Excluded;

    public static CandidateInfo ToCandidate(ArchiveFile f)
    {
        var reason = ExcludedReason(f);
        return new CandidateInfo
        {
            FileId = f.FileId, FileName = f.Filename, RelativePath = f.RelativePath, Status = f.Status,
            Tier = reason is null ? CandidateTier.Eligible : CandidateTier.Excluded, Reason = reason ?? "",
        };
    }

    /// <summary>
    /// The first failing check wins: a deleted 80 MB duplicate reports that it left the archive,
    /// not its size, and a supported 60 MB file (62,914,560 bytes) fails only the size check.
    /// </summary>
    private static string? ExcludedReason(ArchiveFile f)
    {
        if (f.Deleted) return "文件已不在档案目录";
        if (f.Status is FileStatus.IGNORED or FileStatus.DUPLICATE or FileStatus.SKIPPED) return "已忽略或与其他文件重复";
        if (!AppConfig.SupportedExtensions.Contains(f.Extension.ToLowerInvariant())) return "暂不支持该文件类型";
        if (f.Size > MaxBytes) return "文件超过 50MB";
        return null;
    }
}
