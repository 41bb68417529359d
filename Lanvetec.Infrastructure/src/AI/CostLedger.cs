/*
 * Saves one AI usage row per call into ArchiveDatabase; any exception from the insert is caught
 * and logged, so recording never fails the caller.
 */
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Logging;

namespace Lanvetec.Infrastructure.AI;

/// <summary>AI 用量账本：每次 AI 调用落一条记录。写入失败只记日志。</summary>
public sealed class CostLedger : ICostLedger
{
    private readonly ArchiveDatabase _db;
    private readonly FileLogger _log;
    public CostLedger(ArchiveDatabase db, FileLogger log) { _db = db; _log = log; }
    public void Record(AiUsage usage) { try { _db.InsertAiUsage(usage); } catch (Exception ex) { _log.Error("写入AI用量失败", ex); } }
}
