/*
 * Stores and queries a local SQLite archive: scanned files, per-file AI analysis, facts with
 * evidence, timeline records with their evidence and conflicts, user identity and current-state
 * values, profile photos, AI usage, tasks, and a credit wallet with its ledger. The constructor
 * creates the database folder and applies migrations before any other call can run. Each
 * data-access method takes the shared lock, opens a fresh connection through Open, runs
 * parameterized SQL, and maps rows to Core model objects through the Read helpers. No connection
 * outlives a call. Multi-step writes such as migrations, the primary-photo switch and every credit
 * operation run inside one transaction on one connection. Timestamps are stored as text in the
 * form yyyy-MM-dd HH:mm:ss and read back through ParseDate.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Data;

/// <summary>
/// Sealed, and owns only a path and a lock. Connections are created and disposed per call, so
/// several instances pointed at the same file share no in-process state, and only the SQLite file
/// itself coordinates them.
/// </summary>
public sealed class ArchiveDatabase : IDisposable
{
    /// <summary>
    /// Passed unchanged into the Data Source of every connection string built by Open, and exposed
    /// through DbPath. It is never normalised.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// The single monitor that serialises all database work in this instance. Monitor locks are
    /// reentrant, so SearchFacts can call GetEvidence while already holding it without deadlocking.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// When dbPath carries a directory part, that folder is created first, since SQLite creates a
    /// missing database file but not a missing folder. A bare file name gives an empty directory
    /// and skips that step. Migrate then runs, so every table the other methods touch exists before
    /// the instance is returned.
    /// </summary>
    public ArchiveDatabase(string dbPath)
    {
        _dbPath = dbPath;
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        Migrate();
    }
    /// <summary>
    /// Returns the same string given to the constructor, with no normalisation. It is the path used
    /// for every connection.
    /// </summary>
    public string DbPath => _dbPath;

    /// <summary>对 profile_assets 去重（保留最新 + 去重 is_primary）。</summary>
    public const string PhotoDedupSql = @"DELETE FROM profile_assets
WHERE asset_id NOT IN (
    SELECT asset_id FROM (
        SELECT asset_id,
               ROW_NUMBER() OVER (
                   PARTITION BY lower(path)
                   ORDER BY confirmed DESC, is_primary DESC, confirmed_at DESC, asset_id DESC
               ) AS rn
        FROM profile_assets
    ) WHERE rn = 1
);

UPDATE profile_assets SET is_primary = 0
WHERE is_primary = 1 AND asset_id NOT IN (
    SELECT asset_id FROM profile_assets WHERE is_primary = 1
    ORDER BY confirmed DESC, confirmed_at DESC, asset_id DESC LIMIT 1
);";

    /// <summary>
    /// Runs PhotoDedupSql and reports how many profile_assets rows it removed. The first statement
    /// keeps one row per case-insensitive path, preferring confirmed, then primary, then the latest
    /// confirmed_at, then the highest asset_id. The second statement leaves is_primary set on only
    /// one row across the whole table, whatever its asset_type. The UPDATE changes no row count, so
    /// the result counts deletions only.
    /// </summary>
    public int DedupProfileAssets()
    {
        lock (_lock)
        {
            using var conn = Open();
            var before = 0;
            // The row count is taken before the dedup so the difference can be computed. Example:
            // 10 rows before and 7 after returns 3.
            using (var cmdC = conn.CreateCommand()) { cmdC.CommandText = "SELECT COUNT(*) FROM profile_assets;"; before = Convert.ToInt32(cmdC.ExecuteScalar()); }
            using var cmd = conn.CreateCommand();
            cmd.CommandText = PhotoDedupSql;
            // Both SQL statements in PhotoDedupSql run through one ExecuteNonQuery call, with no
            // explicit transaction around them.
            cmd.ExecuteNonQuery();
            var after = 0;
            using (var cmdA = conn.CreateCommand()) { cmdA.CommandText = "SELECT COUNT(*) FROM profile_assets;"; after = Convert.ToInt32(cmdA.ExecuteScalar()); }
            // Math.Max keeps the result at zero or above if the after-count ever exceeds the
            // before-count.
            return Math.Max(0, before - after);
        }
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection($"Data Source={_dbPath};Cache=Shared;Pooling=False");
        conn.Open();
        using var pragma = conn.CreateCommand();
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// Local time, second precision, invariant culture. Because the year comes first and every
    /// field is zero-padded, these strings sort lexically in time order. ORDER BY
    /// created_at/updated_at and the &gt;= comparison in GetCostSince depend on that.
    /// </summary>
    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null both for a null input and for text that does not parse with the invariant
    /// culture. Readers of required timestamp columns replace that null with DateTime.Now, so a
    /// corrupt stored date shows up as the time of the read.
    /// </summary>
    private static DateTime? ParseDate(string? s)
    {
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)) return null;
        return dt;
    }

    // ===== 迁移 =====
    private void Migrate()
    {
        // The migration runs under the lock so no other call in this instance can see a
        // half-migrated schema.
        lock (_lock)
        {
            using var conn = Open();
            using (var cmd = conn.CreateCommand())
            {
                // schema_version is created outside the numbered scripts so that GetVersion can
                // always query it, even on a brand-new file.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL);";
                cmd.ExecuteNonQuery();
            }
            // Gives the number of scripts already applied. A fresh database reports 0.
            var current = GetVersion(conn);
            var scripts = MigrationScripts.Scripts;
            // Applies only the scripts not yet applied, in order. Script v sits at index v-1.
            // Example: version 3 with 5 scripts runs scripts 4 and 5. A stored version at or above
            // the script count runs nothing.
            for (int v = current + 1; v <= scripts.Count; v++)
            {
                // Each script and its version bump share one transaction. If a script fails, the
                // version stays at the last completed script, and the next start resumes from
                // there.
                using var tx = conn.BeginTransaction();
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = scripts[v - 1];
                cmd.ExecuteNonQuery();
                // The table is kept at a single row: the old version is deleted and the new one
                // inserted, inside the same transaction as the script.
                cmd.CommandText = "DELETE FROM schema_version; INSERT INTO schema_version (version) VALUES ($v);";
                cmd.Parameters.AddWithValue("$v", v);
                cmd.ExecuteNonQuery();
                tx.Commit();
            }
        }
    }

    /// <summary>
    /// MAX over an empty table is NULL. COALESCE turns that into 0, so a new database runs every
    /// migration script.
    /// </summary>
    private static int GetVersion(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(MAX(version), 0) FROM schema_version;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }
    /// <summary>
    /// Opens its own connection under the lock, so it can be read at any time after construction.
    /// </summary>
    public int SchemaVersion { get { lock (_lock) { using var conn = Open(); return GetVersion(conn); } } }

    /// <summary>
    /// An upsert on key. ON CONFLICT(key) needs key to be unique in app_meta. Writing an existing
    /// key replaces its value.
    /// </summary>
    public void SetMeta(string key, string value)
    {
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO app_meta (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value;";
            cmd.Parameters.AddWithValue("$k", key); cmd.Parameters.AddWithValue("$v", value); cmd.ExecuteNonQuery(); }
    }
    /// <summary>
    /// Returns null when no row exists. The `as string` cast also returns null for a stored value
    /// that is not text.
    /// </summary>
    public string? GetMeta(string key)
    {
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT value FROM app_meta WHERE key = $k;"; cmd.Parameters.AddWithValue("$k", key); return cmd.ExecuteScalar() as string; }
    }

    // ===== files =====
    public ArchiveFile? GetFileByRelativePath(string relativePath)
    {
        // Exact match on relative_path. Rows marked deleted are returned too, so callers can find
        // and revive a file seen again.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM files WHERE relative_path = $p;"; cmd.Parameters.AddWithValue("$p", relativePath);
            using var r = cmd.ExecuteReader(); return r.Read() ? ReadFile(r) : null; }
    }
    public ArchiveFile? GetFileBySha(string sha256)
    {
        // Among several live rows with the same hash, the lowest file_id wins. When only deleted
        // rows carry the hash, the result is null.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            // 命中同一内容时优先返回仍存在（未被删除）的版本，避免 AI 分析指向已删除的文件
            cmd.CommandText = "SELECT * FROM files WHERE sha256 = $s AND deleted = 0 ORDER BY file_id LIMIT 1;"; cmd.Parameters.AddWithValue("$s", sha256);
            using var r = cmd.ExecuteReader(); return r.Read() ? ReadFile(r) : null; }
    }
    public ArchiveFile? GetFile(long fileId)
    {
        // Looks up by primary key and includes deleted rows.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM files WHERE file_id = $id;"; cmd.Parameters.AddWithValue("$id", fileId);
            using var r = cmd.ExecuteReader(); return r.Read() ? ReadFile(r) : null; }
    }
    public long InsertFile(ArchiveFile f)
    {
        // discovered_at and last_seen_at are both set to the current time, whatever the model
        // holds. Status is stored as the enum name, which ReadFile parses back. The trailing
        // SELECT last_insert_rowid() runs on the same connection in the same command, so the
        // returned id belongs to this insert.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO files (relative_path, filename, extension, size, modified_at, sha256, discovered_at, last_seen_at, mime_type, page_count, status, duplicate_of, deleted, source_device_id)
VALUES ($rp, $fn, $ex, $sz, $mt, $sha, $da, $ls, $mime, $pc, $st, $dup, $del, $dev);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$rp", f.RelativePath); cmd.Parameters.AddWithValue("$fn", f.Filename);
            cmd.Parameters.AddWithValue("$ex", f.Extension); cmd.Parameters.AddWithValue("$sz", f.Size);
            // A null ModifiedAt is written as SQL NULL, which ReadFile turns back into a null
            // ModifiedAt.
            cmd.Parameters.AddWithValue("$mt", (object?)f.ModifiedAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sha", (object?)f.Sha256 ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$da", Now()); cmd.Parameters.AddWithValue("$ls", Now());
            cmd.Parameters.AddWithValue("$mime", (object?)f.MimeType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pc", (object?)f.PageCount ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$st", f.Status.ToString());
            cmd.Parameters.AddWithValue("$dup", (object?)f.DuplicateOf ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$del", f.Deleted ? 1 : 0);
            cmd.Parameters.AddWithValue("$dev", (object?)f.SourceDeviceId ?? DBNull.Value);
            return Convert.ToInt64(cmd.ExecuteScalar()); }
    }
    /// <summary>
    /// The deleted flag is always written. Calling this with the default false clears a previous
    /// deletion, while true marks the row deleted and still refreshes last_seen_at.
    /// </summary>
    public void UpdateFileSeen(long fileId, bool deleted = false)
    {
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE files SET last_seen_at = $ls, deleted = $del WHERE file_id = $id;";
            cmd.Parameters.AddWithValue("$ls", Now()); cmd.Parameters.AddWithValue("$del", deleted ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", fileId); cmd.ExecuteNonQuery(); }
    }
    /// <summary>
    /// Besides writing the new hash, size, time and status, this clears the deleted flag and
    /// duplicate_of. A row that had been marked a duplicate loses that link until SetDuplicate is
    /// called again.
    /// </summary>
    public void UpdateFileMeta(long fileId, string? sha256, long size, DateTime? modifiedAt, FileStatus status)
    {
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE files SET sha256 = $sha, size = $sz, modified_at = $mt, status = $st, deleted = 0, duplicate_of = NULL WHERE file_id = $id;";
            cmd.Parameters.AddWithValue("$sha", (object?)sha256 ?? DBNull.Value); cmd.Parameters.AddWithValue("$sz", size);
            cmd.Parameters.AddWithValue("$mt", (object?)modifiedAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$st", status.ToString()); cmd.Parameters.AddWithValue("$id", fileId); cmd.ExecuteNonQuery(); }
    }
    /// <summary>
    /// Stores the enum name, so it round-trips through ReadFile's Enum.TryParse.
    /// </summary>
    public void SetFileStatus(long fileId, FileStatus status)
    {
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE files SET status = $st WHERE file_id = $id;"; cmd.Parameters.AddWithValue("$st", status.ToString());
            cmd.Parameters.AddWithValue("$id", fileId); cmd.ExecuteNonQuery(); }
    }
    /// <summary>
    /// Writes the literal status 'DUPLICATE' together with the id of the copy it duplicates. That
    /// literal must match a FileStatus name, or ReadFile would read the row back as DISCOVERED.
    /// </summary>
    public void SetDuplicate(long fileId, long duplicateOf)
    {
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE files SET status = 'DUPLICATE', duplicate_of = $dup WHERE file_id = $id;";
            cmd.Parameters.AddWithValue("$dup", duplicateOf); cmd.Parameters.AddWithValue("$id", fileId); cmd.ExecuteNonQuery(); }
    }
    /// <summary>
    /// Overwrites page_count only. No other column changes.
    /// </summary>
    public void SetPageCount(long fileId, int pageCount)
    {
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE files SET page_count = $pc WHERE file_id = $id;"; cmd.Parameters.AddWithValue("$pc", pageCount);
            cmd.Parameters.AddWithValue("$id", fileId); cmd.ExecuteNonQuery(); }
    }
    /// <summary>
    /// Sorted by relative_path. Deleted rows are left out unless includeDeleted is true.
    /// </summary>
    public List<ArchiveFile> GetFiles(bool includeDeleted = false)
    {
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = includeDeleted ? "SELECT * FROM files ORDER BY relative_path;" : "SELECT * FROM files WHERE deleted = 0 ORDER BY relative_path;";
            using var r = cmd.ExecuteReader(); var list = new List<ArchiveFile>();
            while (r.Read()) list.Add(ReadFile(r)); return list; }
    }
    /// <summary>读取需要内容分析的候选文件：未删除、状态在 INDEXED/DISCOVERED/ANALYSIS_PENDING/ERROR/ANALYSIS_ERROR、扩展名可解析</summary>
    public List<ArchiveFile> GetAnalysisCandidates(HashSet<string> parseableExtensions)
        => GetAnalysisCandidates(parseableExtensions, fileIds: null);

    /// <param name="fileIds">可选：仅分析指定文件ID；为空则分析全部候选</param>
    public List<ArchiveFile> GetAnalysisCandidates(HashSet<string> parseableExtensions, IReadOnlyCollection<long>? fileIds)
    {
        // Selects files that are not deleted, have one of the five listed statuses, and have an
        // extension in the given set, ordered by file_id. The optional id filter narrows the
        // result further.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            // The ids are longs written straight into the SQL text rather than bound as
            // parameters. Example: ids {4, 9} give "AND file_id IN (4,9)". A null or empty
            // collection adds no filter, so both mean all candidates.
            var idFilter = fileIds != null && fileIds.Count > 0 ? "AND file_id IN (" + string.Join(",", fileIds.Select(id => id.ToString())) + ")" : "";
            // $exts is a marker in the SQL text, not a real parameter. The Replace below swaps it
            // for one named parameter per extension.
            cmd.CommandText = $@"SELECT * FROM files
WHERE deleted = 0
  AND status IN ('INDEXED','DISCOVERED','ANALYSIS_PENDING','ERROR','ANALYSIS_ERROR')
  AND lower(extension) IN ($exts)
  {idFilter}
ORDER BY file_id;";
            // 扩展名以参数形式填入 IN 列表
            var extNames = parseableExtensions.Select((e, i) => "$e" + i).ToList();
            // Example: the set {".pdf", ".txt"} turns "($exts)" into "($e0,$e1)". lower() is
            // applied only to the stored column, so the values passed in must already be lowercase
            // and written the same way as the stored extensions. An empty set leaves an empty IN
            // list, which matches no rows.
            cmd.CommandText = cmd.CommandText.Replace("($exts)", "(" + string.Join(",", extNames) + ")");
            var extIndex = 0;
            // Relies on the same unmodified HashSet enumerating in the same order twice, so the
            // parameter named $eN receives the Nth extension used to build the names.
            foreach (var ext in parseableExtensions) cmd.Parameters.AddWithValue(extNames[extIndex++], ext);
            using var r = cmd.ExecuteReader(); var list = new List<ArchiveFile>();
            while (r.Read()) list.Add(ReadFile(r)); return list; }
    }

    /// <summary>删除某文件的文档分析结果与证据（重新分析前调用）</summary>
    public void DeleteAnalysisForFile(long fileId)
    {
        // Both DELETEs run in one command with no explicit transaction. The facts these evidence
        // rows pointed to are not touched here.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM document_analysis WHERE file_id = $id; DELETE FROM evidence WHERE file_id = $id;";
            cmd.Parameters.AddWithValue("$id", fileId); cmd.ExecuteNonQuery(); }
    }

    /// <summary>删除某文件经由 evidence 关联的候选/已拒绝事实，避免重复累积（已确认/冲突保留）</summary>
    public void DeleteUnconfirmedFactsForFile(long fileId)
    {
        // Finds the facts through the file's evidence rows. It must therefore run before
        // DeleteAnalysisForFile removes that evidence, or the subquery finds nothing. Any
        // candidate or rejected fact cited by this file is deleted even if other files also cite
        // it. Confirmed and conflict facts are kept.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"DELETE FROM facts WHERE fact_id IN (
    SELECT DISTINCT e.fact_id FROM evidence e WHERE e.file_id = $id
) AND verification_status IN ('candidate','rejected');";
            cmd.Parameters.AddWithValue("$id", fileId); cmd.ExecuteNonQuery(); }
    }

    /// <summary>
    /// Columns are looked up by name, not position, so this works for SELECT * and also for joined
    /// queries that add columns after the file columns, such as GetAnalysisFailures. The status
    /// parse is case-sensitive, and an unknown name becomes DISCOVERED. An unparseable
    /// discovered_at or last_seen_at becomes the time of the read.
    /// </summary>
    private static ArchiveFile ReadFile(SqliteDataReader r) => new()
    {
        FileId = r.GetInt64(r.GetOrdinal("file_id")),
        RelativePath = r.GetString(r.GetOrdinal("relative_path")),
        Filename = r.GetString(r.GetOrdinal("filename")),
        Extension = r.IsDBNull(r.GetOrdinal("extension")) ? "" : r.GetString(r.GetOrdinal("extension")),
        Size = r.GetInt64(r.GetOrdinal("size")),
        ModifiedAt = ParseDate(r.IsDBNull(r.GetOrdinal("modified_at")) ? null : r.GetString(r.GetOrdinal("modified_at"))),
        Sha256 = r.IsDBNull(r.GetOrdinal("sha256")) ? null : r.GetString(r.GetOrdinal("sha256")),
        DiscoveredAt = ParseDate(r.GetString(r.GetOrdinal("discovered_at"))) ?? DateTime.Now,
        LastSeenAt = ParseDate(r.GetString(r.GetOrdinal("last_seen_at"))) ?? DateTime.Now,
        MimeType = r.IsDBNull(r.GetOrdinal("mime_type")) ? null : r.GetString(r.GetOrdinal("mime_type")),
        PageCount = r.IsDBNull(r.GetOrdinal("page_count")) ? null : r.GetInt32(r.GetOrdinal("page_count")),
        Status = Enum.TryParse<FileStatus>(r.GetString(r.GetOrdinal("status")), out var st) ? st : FileStatus.DISCOVERED,
        DuplicateOf = r.IsDBNull(r.GetOrdinal("duplicate_of")) ? null : r.GetInt64(r.GetOrdinal("duplicate_of")),
        Deleted = r.GetInt64(r.GetOrdinal("deleted")) != 0,
        SourceDeviceId = r.IsDBNull(r.GetOrdinal("source_device_id")) ? null : r.GetString(r.GetOrdinal("source_device_id"))
    };

    // ===== document_analysis =====
    public long InsertAnalysis(DocumentAnalysis a)
    {
        // Inserts one analysis row and returns its rowid through last_insert_rowid on the same
        // connection. Status is stored exactly as given, with no enum conversion.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO document_analysis (file_id, analysis_version, document_type, summary, analyzed_at, model, confidence, status)
VALUES ($fid, $ver, $dt, $sum, $at, $model, $conf, $st);
SELECT last_insert_rowid();";
            // Optional text and number fields are written as SQL NULL when missing, and
            // GetAnalysis reads them back as null.
            cmd.Parameters.AddWithValue("$fid", a.FileId); cmd.Parameters.AddWithValue("$ver", (object?)a.AnalysisVersion ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$dt", (object?)a.DocumentType ?? DBNull.Value); cmd.Parameters.AddWithValue("$sum", (object?)a.Summary ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$at", (object?)a.AnalyzedAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$model", (object?)a.Model ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$conf", (object?)a.Confidence ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$st", a.Status);
            return Convert.ToInt64(cmd.ExecuteScalar()); }
    }
    public List<DocumentAnalysis> GetAnalysis(long fileId)
    {
        // Newest first by analysis_id. Values are read by position, so this depends on
        // document_analysis keeping its columns in the order analysis_id, file_id,
        // analysis_version, document_type, summary, analyzed_at, model, confidence, status. A NULL
        // status reads back as "OK".
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM document_analysis WHERE file_id = $id ORDER BY analysis_id DESC;"; cmd.Parameters.AddWithValue("$id", fileId);
            using var r = cmd.ExecuteReader(); var list = new List<DocumentAnalysis>();
            while (r.Read()) list.Add(new DocumentAnalysis { AnalysisId = r.GetInt64(0), FileId = r.GetInt64(1),
                AnalysisVersion = r.IsDBNull(2) ? null : r.GetString(2), DocumentType = r.IsDBNull(3) ? null : r.GetString(3),
                Summary = r.IsDBNull(4) ? null : r.GetString(4), AnalyzedAt = ParseDate(r.IsDBNull(5) ? null : r.GetString(5)),
                Model = r.IsDBNull(6) ? null : r.GetString(6), Confidence = r.IsDBNull(7) ? null : r.GetDouble(7),
                Status = r.IsDBNull(8) ? "OK" : r.GetString(8) });
            return list; }
    }

    // ===== facts / evidence =====
    public long InsertFact(Fact f)
    {
        // The verification status is stored as the lowercased enum name, matching the lowercase
        // literals used in the fact queries. created_at and updated_at both start at the current
        // time.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO facts (category, key, value, normalized_value, start_date, end_date, confidence, verification_status, created_at, updated_at)
VALUES ($cat, $key, $val, $nv, $sd, $ed, $conf, $vs, $ca, $ua);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$cat", f.Category); cmd.Parameters.AddWithValue("$key", f.Key);
            cmd.Parameters.AddWithValue("$val", f.Value); cmd.Parameters.AddWithValue("$nv", (object?)f.NormalizedValue ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sd", (object?)f.StartDate ?? DBNull.Value); cmd.Parameters.AddWithValue("$ed", (object?)f.EndDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$conf", f.Confidence); cmd.Parameters.AddWithValue("$vs", f.VerificationStatus.ToString().ToLowerInvariant());
            cmd.Parameters.AddWithValue("$ca", Now()); cmd.Parameters.AddWithValue("$ua", Now());
            return Convert.ToInt64(cmd.ExecuteScalar()); }
    }
    public void InsertEvidence(Evidence e)
    {
        // Adds one evidence row linking a fact to a source file and location. Nothing checks
        // whether the same evidence already exists, so calling it twice stores two rows.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO evidence (fact_id, file_id, file_name, page, sheet, cell, evidence_text, confidence)
VALUES ($fid, $file, $fname, $page, $sheet, $cell, $txt, $conf);";
            cmd.Parameters.AddWithValue("$fid", e.FactId); cmd.Parameters.AddWithValue("$file", e.FileId);
            cmd.Parameters.AddWithValue("$fname", (object?)e.FileName ?? DBNull.Value); cmd.Parameters.AddWithValue("$page", (object?)e.Page ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sheet", (object?)e.Sheet ?? DBNull.Value); cmd.Parameters.AddWithValue("$cell", (object?)e.Cell ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$txt", (object?)e.EvidenceText ?? DBNull.Value); cmd.Parameters.AddWithValue("$conf", e.Confidence);
            cmd.ExecuteNonQuery(); }
    }
    public List<Fact> GetFacts(FactStatus? status = null)
    {
        // The filter value is lowercased the same way InsertFact and UpdateFactStatus store it.
        // Rows come back newest-updated first, with fact_id breaking ties.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = status.HasValue ? "SELECT * FROM facts WHERE verification_status = $vs ORDER BY updated_at DESC, fact_id DESC;" : "SELECT * FROM facts ORDER BY updated_at DESC, fact_id DESC;";
            if (status.HasValue) cmd.Parameters.AddWithValue("$vs", status.Value.ToString().ToLowerInvariant());
            using var r = cmd.ExecuteReader(); var list = new List<Fact>();
            while (r.Read()) list.Add(ReadFact(r)); return list; }
    }

    /// <summary>按分类列出已确认与冲突的事实（知识总览）</summary>
    public List<Fact> GetFactsByCategory()
    {
        // Sorted by category, then key, then newest update, so rows with the same category and key
        // sit together with the latest first.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM facts WHERE verification_status IN ('confirmed','conflict') ORDER BY category, key, updated_at DESC;";
            using var r = cmd.ExecuteReader(); var list = new List<Fact>();
            while (r.Read()) list.Add(ReadFact(r)); return list; }
    }

    /// <summary>取全部已确认事实（供权威事实引用）</summary>
    public List<Fact> GetConfirmedFacts()
    {
        // Only confirmed facts, grouped by category and key. Within a key the order is not
        // specified.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM facts WHERE verification_status = 'confirmed' ORDER BY category, key;";
            using var r = cmd.ExecuteReader(); var list = new List<Fact>();
            while (r.Read()) list.Add(ReadFact(r)); return list; }
    }

    /// <summary>按 category+key 取已确认事实（同 key 多条时取最新一条）</summary>
    public Fact? GetConfirmedFact(string category, string key)
    {
        // Several confirmed rows can share a category and key. The one with the latest updated_at
        // text wins, which is chronological because of the timestamp format.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM facts WHERE category = $cat AND key = $key AND verification_status = 'confirmed' ORDER BY updated_at DESC LIMIT 1;";
            cmd.Parameters.AddWithValue("$cat", category); cmd.Parameters.AddWithValue("$key", key);
            using var r = cmd.ExecuteReader(); return r.Read() ? ReadFact(r) : null; }
    }
    public Fact? GetFact(long factId)
    {
        // Looks up one fact by id, whatever its status. Returns null when the id is not found.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM facts WHERE fact_id = $id;"; cmd.Parameters.AddWithValue("$id", factId);
            using var r = cmd.ExecuteReader(); return r.Read() ? ReadFact(r) : null; }
    }
    public void UpdateFactStatus(long factId, FactStatus status)
    {
        // Stores the lowercased enum name and refreshes updated_at. That changes the fact's
        // position in every list ordered by updated_at.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE facts SET verification_status = $vs, updated_at = $ua WHERE fact_id = $id;";
            cmd.Parameters.AddWithValue("$vs", status.ToString().ToLowerInvariant()); cmd.Parameters.AddWithValue("$ua", Now());
            cmd.Parameters.AddWithValue("$id", factId); cmd.ExecuteNonQuery(); }
    }
    public void UpdateFact(long factId, string? category, string? key, string? value)
    {
        // Any null argument keeps the existing column through COALESCE, so this method cannot
        // clear a field. updated_at is refreshed even when all three arguments are null.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE facts SET category = COALESCE($cat, category), key = COALESCE($k, key), value = COALESCE($v, value), updated_at = $ua WHERE fact_id = $id;";
            cmd.Parameters.AddWithValue("$cat", (object?)category ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$k", (object?)key ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$v", (object?)value ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ua", Now()); cmd.Parameters.AddWithValue("$id", factId); cmd.ExecuteNonQuery(); }
    }
    public List<Evidence> GetEvidence(long factId)
    {
        // Ordered by evidence_id, so rows come back in insertion order. Columns are read by
        // position in table order. A NULL file_name becomes "" and a NULL confidence becomes 0.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM evidence WHERE fact_id = $id ORDER BY evidence_id;"; cmd.Parameters.AddWithValue("$id", factId);
            using var r = cmd.ExecuteReader(); var list = new List<Evidence>();
            while (r.Read()) list.Add(new Evidence { EvidenceId = r.GetInt64(0), FactId = r.GetInt64(1), FileId = r.GetInt64(2),
                FileName = r.IsDBNull(3) ? "" : r.GetString(3), Page = r.IsDBNull(4) ? null : r.GetInt32(4),
                Sheet = r.IsDBNull(5) ? null : r.GetString(5), Cell = r.IsDBNull(6) ? null : r.GetString(6),
                EvidenceText = r.IsDBNull(7) ? null : r.GetString(7), Confidence = r.IsDBNull(8) ? 0 : r.GetDouble(8) });
            return list; }
    }
    /// <summary>
    /// Reads columns by name. The status parse ignores case because statuses are stored lowercase,
    /// and an unknown value becomes Candidate. Unparseable timestamps become the time of the read.
    /// </summary>
    private static Fact ReadFact(SqliteDataReader r) => new()
    {
        FactId = r.GetInt64(r.GetOrdinal("fact_id")), Category = r.GetString(r.GetOrdinal("category")), Key = r.GetString(r.GetOrdinal("key")),
        Value = r.GetString(r.GetOrdinal("value")), NormalizedValue = r.IsDBNull(r.GetOrdinal("normalized_value")) ? null : r.GetString(r.GetOrdinal("normalized_value")),
        StartDate = r.IsDBNull(r.GetOrdinal("start_date")) ? null : r.GetString(r.GetOrdinal("start_date")),
        EndDate = r.IsDBNull(r.GetOrdinal("end_date")) ? null : r.GetString(r.GetOrdinal("end_date")),
        Confidence = r.GetDouble(r.GetOrdinal("confidence")),
        VerificationStatus = Enum.TryParse<FactStatus>(r.GetString(r.GetOrdinal("verification_status")), true, out var vs) ? vs : FactStatus.Candidate,
        CreatedAt = ParseDate(r.GetString(r.GetOrdinal("created_at"))) ?? DateTime.Now, UpdatedAt = ParseDate(r.GetString(r.GetOrdinal("updated_at"))) ?? DateTime.Now
    };

    // ===== ai_usage =====
    public void InsertAiUsage(AiUsage u)
    {
        // created_at is always the current time, and Success is stored as 1 or 0. The TaskId may
        // be null for usage not tied to a task.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO ai_usage (task_id, provider, model, operation, input_tokens, output_tokens, cached_tokens, latency_ms, runtime_seconds, estimated_cost_cny, success, created_at)
VALUES ($tid, $prov, $model, $op, $in, $out, $cached, $lat, $rt, $cost, $ok, $ca);";
            cmd.Parameters.AddWithValue("$tid", (object?)u.TaskId ?? DBNull.Value); cmd.Parameters.AddWithValue("$prov", u.Provider);
            cmd.Parameters.AddWithValue("$model", u.Model); cmd.Parameters.AddWithValue("$op", u.Operation);
            cmd.Parameters.AddWithValue("$in", u.InputTokens); cmd.Parameters.AddWithValue("$out", u.OutputTokens); cmd.Parameters.AddWithValue("$cached", u.CachedTokens);
            cmd.Parameters.AddWithValue("$lat", u.LatencyMs); cmd.Parameters.AddWithValue("$rt", u.RuntimeSeconds);
            cmd.Parameters.AddWithValue("$cost", u.EstimatedCostCny); cmd.Parameters.AddWithValue("$ok", u.Success ? 1 : 0);
            cmd.Parameters.AddWithValue("$ca", Now()); cmd.ExecuteNonQuery(); }
    }
    public List<AiUsage> GetAiUsage(int limit)
    {
        // The most recent rows by usage_id come first. The limit is bound as a parameter; in
        // SQLite a negative LIMIT means no upper bound.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM ai_usage ORDER BY usage_id DESC LIMIT $lim;"; cmd.Parameters.AddWithValue("$lim", limit);
            using var r = cmd.ExecuteReader(); var list = new List<AiUsage>();
            while (r.Read()) list.Add(new AiUsage { UsageId = r.GetInt64(0), TaskId = r.IsDBNull(1) ? null : r.GetString(1), Provider = r.GetString(2),
                Model = r.GetString(3), Operation = r.GetString(4), InputTokens = r.GetInt32(5), OutputTokens = r.GetInt32(6), CachedTokens = r.GetInt32(7),
                LatencyMs = r.GetInt64(8), RuntimeSeconds = r.GetDouble(9), EstimatedCostCny = r.GetDouble(10), Success = r.GetInt64(11) != 0,
                CreatedAt = ParseDate(r.GetString(12)) ?? DateTime.Now });
            return list; }
    }
    public CostSummary GetCostSummary()
    {
        // Aggregates over the whole ai_usage table. COALESCE makes every sum 0 when the table is
        // empty, and an aggregate query without GROUP BY always returns exactly one row, so the
        // single Read always succeeds.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT COUNT(*), COALESCE(SUM(input_tokens),0), COALESCE(SUM(output_tokens),0),
       COALESCE(SUM(estimated_cost_cny),0), COALESCE(SUM(latency_ms),0),
       COALESCE(SUM(CASE WHEN success=1 THEN 1 ELSE 0 END),0),
       COALESCE(SUM(CASE WHEN success=0 THEN 1 ELSE 0 END),0)
FROM ai_usage;";
            using var r = cmd.ExecuteReader(); r.Read();
            var s = new CostSummary { TotalCalls = r.GetInt32(0), TotalInputTokens = r.GetInt64(1), TotalOutputTokens = r.GetInt64(2),
                TotalCostCny = r.GetDouble(3), TotalLatencyMs = r.GetInt64(4), SuccessCalls = r.GetInt32(5), FailedCalls = r.GetInt32(6) };
            // 按操作分组
            using var cmd2 = conn.CreateCommand(); cmd2.CommandText = "SELECT operation, COUNT(*) FROM ai_usage GROUP BY operation;";
            using var r2 = cmd2.ExecuteReader();
            while (r2.Read()) s.CallsByOperation[r2.GetString(0)] = r2.GetInt32(1);
            return s; }
    }

    // ===== tasks =====
    public void InsertTask(TaskRecord t)
    {
        // The caller supplies TaskId. created_at is set here, while finished_at is taken from the
        // model and may be null for a task that is still running.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO tasks (task_id, task_type, status, title, params_json, result_json, error_message, created_at, finished_at)
VALUES ($tid, $tt, $st, $title, $pj, $rj, $err, $ca, $fa);";
            cmd.Parameters.AddWithValue("$tid", t.TaskId); cmd.Parameters.AddWithValue("$tt", t.TaskType); cmd.Parameters.AddWithValue("$st", t.Status);
            cmd.Parameters.AddWithValue("$title", (object?)t.Title ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pj", (object?)t.ParamsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$rj", (object?)t.ResultJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$err", (object?)t.ErrorMessage ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ca", Now()); cmd.Parameters.AddWithValue("$fa", (object?)t.FinishedAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? DBNull.Value);
            cmd.ExecuteNonQuery(); }
    }
    public void UpdateTaskStatus(string taskId, string status, string? errorMessage = null, string? resultJson = null)
    {
        // A null errorMessage or resultJson keeps the stored value through COALESCE. finished_at
        // is stamped only for SUCCEEDED, FAILED or CANCELLED. Example: moving to RUNNING leaves
        // finished_at as it was, while FAILED sets it to now, and a later terminal update sets it
        // again.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE tasks SET status = $st,
    error_message = COALESCE($err, error_message),
    result_json = COALESCE($rj, result_json),
    finished_at = CASE WHEN $st IN ('SUCCEEDED','FAILED','CANCELLED') THEN $fa ELSE finished_at END
WHERE task_id = $tid;";
            cmd.Parameters.AddWithValue("$st", status); cmd.Parameters.AddWithValue("$err", (object?)errorMessage ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$rj", (object?)resultJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$fa", Now()); cmd.Parameters.AddWithValue("$tid", taskId); cmd.ExecuteNonQuery(); }
    }
    public List<TaskRecord> GetRecentTasks(int limit)
    {
        // Orders by the created_at text, which sorts chronologically because of the stored format.
        // Columns are mapped by position in table order.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM tasks ORDER BY created_at DESC LIMIT $lim;"; cmd.Parameters.AddWithValue("$lim", limit);
            using var r = cmd.ExecuteReader(); var list = new List<TaskRecord>();
            while (r.Read()) list.Add(new TaskRecord { TaskId = r.GetString(0), TaskType = r.GetString(1), Status = r.GetString(2),
                Title = r.IsDBNull(3) ? null : r.GetString(3), ParamsJson = r.IsDBNull(4) ? null : r.GetString(4),
                ResultJson = r.IsDBNull(5) ? null : r.GetString(5), ErrorMessage = r.IsDBNull(6) ? null : r.GetString(6),
                CreatedAt = ParseDate(r.GetString(7)) ?? DateTime.Now, FinishedAt = ParseDate(r.IsDBNull(8) ? null : r.GetString(8)) });
            return list; }
    }
    public TaskRecord? GetTask(string taskId)
    {
        // Returns null when no task has this id. Mapping is the same positional mapping used by
        // GetRecentTasks.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM tasks WHERE task_id = $id;"; cmd.Parameters.AddWithValue("$id", taskId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            return new TaskRecord { TaskId = r.GetString(0), TaskType = r.GetString(1), Status = r.GetString(2),
                Title = r.IsDBNull(3) ? null : r.GetString(3), ParamsJson = r.IsDBNull(4) ? null : r.GetString(4),
                ResultJson = r.IsDBNull(5) ? null : r.GetString(5), ErrorMessage = r.IsDBNull(6) ? null : r.GetString(6),
                CreatedAt = ParseDate(r.GetString(7)) ?? DateTime.Now, FinishedAt = ParseDate(r.IsDBNull(8) ? null : r.GetString(8)) };
        }
    }

    /// <summary>
    /// 创建或覆盖"源文件丢失补录裁决"任务记录（task_type = source_missing_decision）。
    /// </summary>
    public bool UpsertSourceMissingDecision(string taskId, string title, string decision, string? paramsJson, string? resultJson)
    {
        // First checks whether the task id exists, then either updates it or inserts a new row
        // with task_type source_missing_decision. The decision is stored in status, and
        // finished_at is stamped in both branches. The update branch leaves task_type and
        // created_at unchanged. Check and write are not wrapped in a transaction; only the
        // instance lock serialises them. Returns true when a row was written.
        lock (_lock) {
            using var conn = Open();
            {
                using var sel = conn.CreateCommand();
                sel.CommandText = "SELECT COUNT(*) FROM tasks WHERE task_id = $id;";
                sel.Parameters.AddWithValue("$id", taskId);
                var exists = Convert.ToInt64(sel.ExecuteScalar()) > 0;
                using var cmd = conn.CreateCommand();
                if (exists) {
                    cmd.CommandText = "UPDATE tasks SET status = $st, title = $title, params_json = $pjson, result_json = $rjson, finished_at = $fa WHERE task_id = $tid;";
                } else {
                    cmd.CommandText = "INSERT INTO tasks (task_id, task_type, status, title, params_json, result_json, created_at, finished_at) VALUES ($tid, 'source_missing_decision', $st, $title, $pjson, $rjson, $ca, $fa);";
                    // created_at is bound only in the insert branch, because the UPDATE text has
                    // no $ca parameter.
                    cmd.Parameters.AddWithValue("$ca", Now());
                }
                cmd.Parameters.AddWithValue("$tid", taskId);
                cmd.Parameters.AddWithValue("$st", decision);
                cmd.Parameters.AddWithValue("$title", title);
                cmd.Parameters.AddWithValue("$pjson", (object?)paramsJson ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$rjson", (object?)resultJson ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$fa", Now());
                return cmd.ExecuteNonQuery() > 0;
            }
        }
    }

    // ===== 计数与搜索 =====
    public (int Total, int Indexed, int Analyzed, int NeedingAnalysis, int PendingRecords) GetFileStats()
    {
        // All five counts come from one row of scalar subqueries, and only non-deleted files are
        // counted. Indexed counts every file past indexing, including duplicates. NeedingAnalysis
        // uses its own fixed extension list and excludes the two error statuses, so it need not
        // match what GetAnalysisCandidates returns. PendingRecords counts candidate archive
        // records.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT
  (SELECT COUNT(*) FROM files WHERE deleted = 0),
  (SELECT COUNT(*) FROM files WHERE deleted = 0 AND status IN ('INDEXED','ANALYZED','ANALYSIS_PENDING','ANALYZING','DUPLICATE')),
  (SELECT COUNT(*) FROM files WHERE deleted = 0 AND status = 'ANALYZED'),
  (SELECT COUNT(*) FROM files WHERE deleted = 0 AND status IN ('INDEXED','DISCOVERED','ANALYSIS_PENDING')
    AND lower(extension) IN ('.pdf','.docx','.xlsx','.xls','.txt','.md','.jpg','.jpeg','.png','.bmp','.webp','.gif')),
  (SELECT COUNT(*) FROM archive_records WHERE status = 'candidate');";
            using var r = cmd.ExecuteReader(); r.Read();
            return (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4));
        }
    }
    public (int Confirmed, int Candidates, int Conflicts) GetFactStats()
    {
        // Counts the three statuses from one row of subqueries. Rejected facts are not counted.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT
  (SELECT COUNT(*) FROM facts WHERE verification_status = 'confirmed'),
  (SELECT COUNT(*) FROM facts WHERE verification_status = 'candidate'),
  (SELECT COUNT(*) FROM facts WHERE verification_status = 'conflict');";
            using var r = cmd.ExecuteReader(); r.Read();
            return (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2));
        }
    }
    /// <summary>搜索事实（返回事实 + 证据）。confirmedOnly=true 时只返回已确认事实；
    /// 否则返回已确认 + 候选事实。</summary>
    public List<(Fact Fact, List<Evidence> Evidence)> SearchFacts(string[] terms, int limit = 10) => SearchFacts(terms, limit, confirmedOnly: false);
    /// <summary>
    /// Each term becomes a "%term%" LIKE pattern tested against value, key, category and
    /// normalized_value, and the terms are ORed, so one matching term is enough. Any % or _ inside
    /// a term acts as a wildcard. An empty terms array produces an empty condition that SQLite
    /// rejects, so at least one term is required.
    /// </summary>
    public List<(Fact Fact, List<Evidence> Evidence)> SearchFacts(string[] terms, int limit, bool confirmedOnly)
    {
        lock (_lock) { using var conn = Open();
            var statusClause = confirmedOnly ? "verification_status = 'confirmed'" : "verification_status IN ('confirmed','candidate')";
            var where = string.Join(" OR ", Enumerable.Range(0, terms.Length).Select(i => $"(value LIKE $t{i} OR key LIKE $t{i} OR category LIKE $t{i} OR normalized_value LIKE $t{i})"));
            // In the ORDER BY, the comparison yields 1 for confirmed rows, so confirmed facts come
            // first, then newer ones. The limit is an int written into the SQL text.
            var sql = $"SELECT * FROM facts WHERE {statusClause} AND ({where}) ORDER BY verification_status = 'confirmed' DESC, updated_at DESC LIMIT {limit};";
            using var cmd = conn.CreateCommand(); cmd.CommandText = sql;
            for (int i = 0; i < terms.Length; i++) cmd.Parameters.AddWithValue($"$t{i}", "%" + terms[i] + "%");
            using var r = cmd.ExecuteReader();
            var list = new List<(Fact, List<Evidence>)>();
            // Evidence is loaded per fact through GetEvidence, which re-enters the lock and opens
            // its own connection. N results cost N extra connections.
            while (r.Read()) { var f = ReadFact(r); list.Add((f, GetEvidence(f.FactId))); }
            return list; }
    }
    public List<ArchiveFile> SearchFiles(string[] terms, int limit = 10)
    {
        // The same OR-of-LIKE pattern over filename and relative_path, skipping deleted files and
        // listing the most recently seen first. An empty terms array hits the same empty-condition
        // error as SearchFacts.
        lock (_lock) { using var conn = Open();
            var where = string.Join(" OR ", Enumerable.Range(0, terms.Length).Select(i => $"(filename LIKE $t{i} OR relative_path LIKE $t{i})"));
            var sql = $"SELECT * FROM files WHERE deleted = 0 AND ({where}) ORDER BY last_seen_at DESC LIMIT {limit};";
            using var cmd = conn.CreateCommand(); cmd.CommandText = sql;
            for (int i = 0; i < terms.Length; i++) cmd.Parameters.AddWithValue($"$t{i}", "%" + terms[i] + "%");
            using var r = cmd.ExecuteReader(); var list = new List<ArchiveFile>();
            while (r.Read()) list.Add(ReadFile(r)); return list; }
    }

    // =====================================================================
    // 档案记录层（V2 时间线）—— archive_records 表的 CRUD
    // =====================================================================

    public long InsertRecord(ArchiveRecord r)
    {
        // Record type and status are stored as lowercased enum names, which ReadRecord parses back
        // ignoring case. Signature and AttributesJson are written without a null check. Both
        // timestamps start at the current time.
        lock (_lock) {
            using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO archive_records (record_type, title, summary, start_date, end_date, status, confidence, subject_is_user, signature, attributes_json, created_at, updated_at)
VALUES ($rt, $title, $sum, $sd, $ed, $st, $conf, $su, $sig, $attrs, $ca, $ua);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$rt", r.RecordType.ToString().ToLowerInvariant());
            cmd.Parameters.AddWithValue("$title", r.Title);
            cmd.Parameters.AddWithValue("$sum", (object?)r.Summary ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sd", (object?)r.StartDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ed", (object?)r.EndDate ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$st", r.Status.ToString().ToLowerInvariant());
            cmd.Parameters.AddWithValue("$conf", r.Confidence);
            cmd.Parameters.AddWithValue("$su", r.SubjectIsUser ? 1 : 0);
            cmd.Parameters.AddWithValue("$sig", r.Signature);
            cmd.Parameters.AddWithValue("$attrs", r.AttributesJson);
            cmd.Parameters.AddWithValue("$ca", Now()); cmd.Parameters.AddWithValue("$ua", Now());
            return Convert.ToInt64(cmd.ExecuteScalar()); }
    }

    public ArchiveRecord? GetRecord(long recordId)
    {
        // Looks up one record by id, whatever its status.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM archive_records WHERE record_id = $id;"; cmd.Parameters.AddWithValue("$id", recordId);
            using var rd = cmd.ExecuteReader(); return rd.Read() ? ReadRecord(rd) : null; }
    }

    /// <summary>列出记录，可按状态与类型过滤</summary>
    public List<ArchiveRecord> GetRecords(RecordStatus? status = null, RecordType? type = null)
    {
        // Each filter is added only when given, and both are joined with AND. Ordering puts
        // confirmed records first, then records that have a start_date, since IS NULL yields 0 for
        // them, then the latest start_date, then the newest id. Example: a confirmed record with
        // no start date still sorts above any candidate.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            var where = new List<string>();
            if (status.HasValue) where.Add("status = $vs");
            if (type.HasValue) where.Add("record_type = $rt");
            cmd.CommandText = "SELECT * FROM archive_records" + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") + " ORDER BY status = 'confirmed' DESC, start_date IS NULL, start_date DESC, record_id DESC;";
            if (status.HasValue) cmd.Parameters.AddWithValue("$vs", status.Value.ToString().ToLowerInvariant());
            if (type.HasValue) cmd.Parameters.AddWithValue("$rt", type.Value.ToString().ToLowerInvariant());
            using var rd = cmd.ExecuteReader(); var list = new List<ArchiveRecord>();
            while (rd.Read()) list.Add(ReadRecord(rd)); return list; }
    }

    /// <summary>按去重签名查已有记录（用于合并判定）</summary>
    public List<ArchiveRecord> GetRecordsBySignature(string signature)
    {
        // Only candidate, confirmed and conflict records count as matches. Records in any other
        // status, such as rejected, never match, so a new record with the same signature is not
        // merged into them.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM archive_records WHERE signature = $sig AND status IN ('candidate','confirmed','conflict') ORDER BY record_id;";
            cmd.Parameters.AddWithValue("$sig", signature);
            using var r = cmd.ExecuteReader(); var list = new List<ArchiveRecord>();
            while (r.Read()) list.Add(ReadRecord(r)); return list; }
    }

    public void UpdateRecordStatus(long recordId, RecordStatus status)
    {
        // Stores the lowercased enum name and refreshes updated_at.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE archive_records SET status = $vs, updated_at = $ua WHERE record_id = $id;";
            cmd.Parameters.AddWithValue("$vs", status.ToString().ToLowerInvariant()); cmd.Parameters.AddWithValue("$ua", Now());
            cmd.Parameters.AddWithValue("$id", recordId); cmd.ExecuteNonQuery(); }
    }

    public void UpdateRecordAttributes(long recordId, Dictionary<string, string> attrs, string? title = null)
    {
        // Replaces attributes_json with the whole serialised dictionary, so any key missing from
        // attrs is dropped. A null title keeps the current title.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE archive_records SET attributes_json = $attrs, title = COALESCE($title, title), updated_at = $ua WHERE record_id = $id;";
            cmd.Parameters.AddWithValue("$attrs", JsonSerializer.Serialize(attrs));
            cmd.Parameters.AddWithValue("$title", (object?)title ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ua", Now()); cmd.Parameters.AddWithValue("$id", recordId); cmd.ExecuteNonQuery(); }
    }

    // ---- record_evidence ----

    public long InsertRecordEvidence(RecordEvidence e)
    {
        // source_missing always starts at 0. MarkEvidenceSourceMissing and UpdateEvidenceFilePath
        // change it later. Returns the new evidence_id.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO record_evidence (record_id, file_id, file_name, field, page, sheet, cell, evidence_text, confidence, source_missing)
VALUES ($rid, $fid, $fname, $field, $page, $sheet, $cell, $txt, $conf, 0);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$rid", e.RecordId); cmd.Parameters.AddWithValue("$fid", e.FileId);
            cmd.Parameters.AddWithValue("$fname", (object?)e.FileName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$field", (object?)e.Field ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$page", (object?)e.Page ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$sheet", (object?)e.Sheet ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cell", (object?)e.Cell ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$txt", (object?)e.EvidenceText ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$conf", e.Confidence);
            return Convert.ToInt64(cmd.ExecuteScalar()); }
    }

    public List<RecordEvidence> GetRecordEvidence(long recordId)
    {
        // Evidence for one record in insertion order. Mapping goes through ReadRecordEvidence.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM record_evidence WHERE record_id = $id ORDER BY evidence_id;"; cmd.Parameters.AddWithValue("$id", recordId);
            using var r = cmd.ExecuteReader(); var list = new List<RecordEvidence>();
            while (r.Read()) list.Add(ReadRecordEvidence(r));
            return list; }
    }

    /// <summary>批量拉取多条档案记录的佐证（IN 查询，避免 N+1）</summary>
    public Dictionary<long, List<RecordEvidence>> GetRecordEvidenceForRecords(IReadOnlyCollection<long> recordIds)
    {
        // Ids at or below zero and duplicates are dropped first. When none remain, an empty
        // dictionary is returned without opening a connection. Records that have no evidence are
        // missing from the result rather than mapped to an empty list.
        var result = new Dictionary<long, List<RecordEvidence>>();
        var ids = recordIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return result;
        lock (_lock) { using var conn = Open();
            // Ids are sent in batches of 400 bound parameters to keep each statement well under
            // SQLite's host-parameter limit. Example: 950 ids run as batches of 400, 400 and 150.
            const int batch = 400;
            for (var offset = 0; offset < ids.Count; offset += batch) {
                var chunk = ids.Skip(offset).Take(batch).ToList();
                using var cmd = conn.CreateCommand();
                var placeholders = new List<string>();
                // Placeholder names restart at $p0 for each batch's new command, so names never
                // clash within one statement.
                for (var i = 0; i < chunk.Count; i++) placeholders.Add("$p" + i);
                cmd.CommandText = "SELECT * FROM record_evidence WHERE record_id IN (" + string.Join(",", placeholders) + ") ORDER BY record_id, evidence_id;";
                for (var i = 0; i < chunk.Count; i++) cmd.Parameters.AddWithValue("$p" + i, chunk[i]);
                using var r = cmd.ExecuteReader();
                while (r.Read()) {
                    var e = ReadRecordEvidence(r);
                    // Rows arrive ordered by record_id, and each record's list is created the
                    // first time one of its rows appears.
                    if (!result.TryGetValue(e.RecordId, out var list)) { list = new List<RecordEvidence>(); result[e.RecordId] = list; }
                    list.Add(e);
                }
            }}
        return result;
    }

    /// <summary>按 ID 列表批量查询档案记录（避免 N+1）。</summary>
    public Dictionary<long, ArchiveRecord> GetRecordsByIds(IReadOnlyCollection<long> ids0)
    {
        // Uses the same filtering, empty shortcut and 400-id batching as
        // GetRecordEvidenceForRecords. Ids that match no row are missing from the dictionary.
        var result = new Dictionary<long, ArchiveRecord>();
        var ids = ids0.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return result;
        lock (_lock) { using var conn = Open();
            const int batch = 400;
            for (var offset = 0; offset < ids.Count; offset += batch) {
                var chunk = ids.Skip(offset).Take(batch).ToList();
                using var cmd = conn.CreateCommand();
                var placeholders = new List<string>();
                for (var i = 0; i < chunk.Count; i++) placeholders.Add("$p" + i);
                cmd.CommandText = "SELECT * FROM archive_records WHERE record_id IN (" + string.Join(",", placeholders) + ");";
                for (var i = 0; i < chunk.Count; i++) cmd.Parameters.AddWithValue("$p" + i, chunk[i]);
                using var r = cmd.ExecuteReader();
                while (r.Read()) { var rec = ReadRecord(r); result[rec.RecordId] = rec; }
            }}
        return result;
    }

    /// <summary>列出仍引用某源文件的证据行（软删除前预检用）。</summary>
    public List<RecordEvidence> GetRecordEvidenceByFile(long fileId)
    {
        // All record evidence still pointing at the file, grouped by record and then in insertion
        // order.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM record_evidence WHERE file_id = $id ORDER BY record_id, evidence_id;"; cmd.Parameters.AddWithValue("$id", fileId);
            using var r = cmd.ExecuteReader(); var list = new List<RecordEvidence>();
            while (r.Read()) list.Add(ReadRecordEvidence(r));
            return list; }
    }

    /// <summary>源文件恢复软删除时，清除引用该文件的佐证「源文件无法读取」标记，避免恢复后界面仍提示无法读取。</summary>
    public int ClearEvidenceSourceMissing(long fileId)
    {
        // Returns the number of evidence rows updated. That number includes rows whose flag was
        // already 0, because the WHERE clause does not test the flag.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE record_evidence SET source_missing = 0 WHERE file_id = $id;";
            cmd.Parameters.AddWithValue("$id", fileId);
            return cmd.ExecuteNonQuery(); }
    }

    /// <summary>源文件被软删除时，将仍引用它的证据标记为「无法读取」（证据不物理丢失）。
    /// 传入 fileId 为被删文件。</summary>
    public int MarkEvidenceSourceMissing(long fileId)
    {
        // Flags every evidence row for the file and returns how many rows the UPDATE touched. The
        // rows themselves are kept.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE record_evidence SET source_missing = 1 WHERE file_id = $id;";
            cmd.Parameters.AddWithValue("$id", fileId);
            return cmd.ExecuteNonQuery(); }
    }

    /// <summary>删除某文件的派生证据（重算会重建证据，避免重复累积）。</summary>
    public void DeleteRecordEvidenceForFile(long fileId)
    {
        // Deletes every record_evidence row for the file. The archive records themselves are not
        // touched, so a record may be left with no evidence.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM record_evidence WHERE file_id = $id;";
            cmd.Parameters.AddWithValue("$id", fileId); cmd.ExecuteNonQuery(); }
    }

    public void DeleteRecordEvidence(long evidenceId)
    {
        // Deletes a single evidence row by id. Nothing happens if the id does not exist.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM record_evidence WHERE evidence_id = $id;";
            cmd.Parameters.AddWithValue("$id", evidenceId); cmd.ExecuteNonQuery(); }
    }

    /// <summary>变更证据的真实来源文件（同时清除无法读取标记）</summary>
    public void UpdateEvidenceFilePath(long evidenceId, long newFileId, string newFileName)
    {
        // Points the evidence at another file, rewrites its stored file name and clears
        // source_missing, all in one UPDATE.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE record_evidence SET file_id = $fid, file_name = $fn, source_missing = 0 WHERE evidence_id = $id;";
            cmd.Parameters.AddWithValue("$fid", newFileId);
            cmd.Parameters.AddWithValue("$fn", newFileName);
            cmd.Parameters.AddWithValue("$id", evidenceId); cmd.ExecuteNonQuery(); }
    }

    // ---- record_conflicts ----

    public long InsertConflict(RecordConflict cf)
    {
        // created_at is always the current time. resolved_at comes from the model and is written
        // as NULL when not yet resolved. Returns the new conflict_id.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO record_conflicts (record_id, field, option_a_text, option_b_text, option_a_file_id, option_b_file_id, option_a_file, option_b_file, resolution, manual_value, created_at, resolved_at)
VALUES ($rid, $field, $a, $b, $afid, $bfid, $af, $bf, $res, $mv, $ca, $ra);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$rid", cf.RecordId); cmd.Parameters.AddWithValue("$field", cf.Field);
            cmd.Parameters.AddWithValue("$a", cf.OptionAText); cmd.Parameters.AddWithValue("$b", cf.OptionBText);
            cmd.Parameters.AddWithValue("$afid", (object?)cf.OptionAFileId ?? DBNull.Value); cmd.Parameters.AddWithValue("$bfid", (object?)cf.OptionBFileId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$af", cf.OptionAFile); cmd.Parameters.AddWithValue("$bf", cf.OptionBFile);
            cmd.Parameters.AddWithValue("$res", cf.Resolution); cmd.Parameters.AddWithValue("$mv", (object?)cf.ManualValue ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ca", Now()); cmd.Parameters.AddWithValue("$ra", (object?)cf.ResolvedAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? DBNull.Value);
            return Convert.ToInt64(cmd.ExecuteScalar()); }
    }

    public List<RecordConflict> GetOpenConflicts()
    {
        // Conflicts count as open while resolution is pending or deferred, newest first. Mapping
        // goes through ReadConflict.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM record_conflicts WHERE resolution IN ('pending','deferred') ORDER BY created_at DESC;";
            using var r = cmd.ExecuteReader(); var list = new List<RecordConflict>();
            while (r.Read()) list.Add(ReadConflict(r)); return list; }
    }

    public RecordConflict? GetConflict(long conflictId)
    {
        // Returns null when no conflict has this id.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM record_conflicts WHERE conflict_id = $id;"; cmd.Parameters.AddWithValue("$id", conflictId);
            using var r = cmd.ExecuteReader(); return r.Read() ? ReadConflict(r) : null; }
    }

    public void ResolveConflictRow(long conflictId, string resolution, string? manualValue)
    {
        // Always stamps resolved_at with the current time, whatever the new resolution is. A row
        // set to deferred still counts as open in the open-conflict queries.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE record_conflicts SET resolution = $res, manual_value = $mv, resolved_at = $ra WHERE conflict_id = $id;";
            cmd.Parameters.AddWithValue("$res", resolution); cmd.Parameters.AddWithValue("$mv", (object?)manualValue ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ra", Now()); cmd.Parameters.AddWithValue("$id", conflictId); cmd.ExecuteNonQuery(); }
    }
    /// <summary>判断某 record+field 是否已存在未解决的冲突</summary>
    public RecordConflict? GetOpenConflict(long recordId, string field)
    {
        // Checks whether this record and field already have an open conflict. When several match,
        // the query has no ORDER BY, so which one is returned is not defined.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM record_conflicts WHERE record_id = $rid AND field = $f AND resolution IN ('pending','deferred') LIMIT 1;";
            cmd.Parameters.AddWithValue("$rid", recordId); cmd.Parameters.AddWithValue("$f", field);
            using var r = cmd.ExecuteReader(); return r.Read() ? ReadConflict(r) : null; }
    }

    // =====================================================================
    // 用户身份数据（user_identity）
    // =====================================================================

    public void UpsertIdentity(string key, string value, string status, double confidence, long? sourceFileId = null, string? sourceFileName = null)
    {
        // Upsert on key. On an existing key every column except created_at is overwritten, so
        // created_at keeps the first insert time. Null source file values are written as NULL and
        // do not keep older ones.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO user_identity (key, value, verification_status, confidence, source_file_id, source_file_name, created_at, updated_at)
VALUES ($k, $v, $vs, $conf, $fid, $fn, $ca, $ua)
ON CONFLICT(key) DO UPDATE SET
    value = excluded.value,
    verification_status = excluded.verification_status,
    confidence = excluded.confidence,
    source_file_id = excluded.source_file_id,
    source_file_name = excluded.source_file_name,
    updated_at = excluded.updated_at;";
            cmd.Parameters.AddWithValue("$k", key); cmd.Parameters.AddWithValue("$v", value);
            cmd.Parameters.AddWithValue("$vs", status); cmd.Parameters.AddWithValue("$conf", confidence);
            cmd.Parameters.AddWithValue("$fid", (object?)sourceFileId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$fn", (object?)sourceFileName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ca", Now()); cmd.Parameters.AddWithValue("$ua", Now()); cmd.ExecuteNonQuery(); }
    }

    public List<UserIdentity> GetIdentity()
    {
        // Sorted by key. Columns are read by position in table order, and a NULL source_file_name
        // becomes "".
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM user_identity ORDER BY key;";
            using var r = cmd.ExecuteReader(); var list = new List<UserIdentity>();
            while (r.Read()) list.Add(new UserIdentity { Key = r.GetString(0), Value = r.GetString(1), VerificationStatus = r.GetString(2),
                Confidence = r.GetDouble(3), SourceFileId = r.IsDBNull(4) ? null : r.GetInt64(4),
                SourceFileName = r.IsDBNull(5) ? "" : r.GetString(5), CreatedAt = ParseDate(r.GetString(6)) ?? DateTime.Now,
                UpdatedAt = ParseDate(r.GetString(7)) ?? DateTime.Now });
            return list; }
    }

    public UserIdentity? GetIdentityKey(string key)
    {
        // Returns null when the key is absent. The mapping is identical to GetIdentity.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM user_identity WHERE key = $k;"; cmd.Parameters.AddWithValue("$k", key);
            using var r = cmd.ExecuteReader(); if (!r.Read()) return null;
            return new UserIdentity { Key = r.GetString(0), Value = r.GetString(1), VerificationStatus = r.GetString(2),
                Confidence = r.GetDouble(3), SourceFileId = r.IsDBNull(4) ? null : r.GetInt64(4),
                SourceFileName = r.IsDBNull(5) ? "" : r.GetString(5), CreatedAt = ParseDate(r.GetString(6)) ?? DateTime.Now,
                UpdatedAt = ParseDate(r.GetString(7)) ?? DateTime.Now };
        }
    }

    /// <summary>
    /// A flat row type for the current_state table, used only by the methods below.
    /// </summary>
    public sealed class CurrentStateRow { public string Key { get; set; } = ""; public string Value { get; set; } = ""; public DateTime ObservedAt { get; set; } public DateTime? ConfirmedAt { get; set; } public string? Source { get; set; } }

    public void UpsertCurrentState(string key, string value, DateTime observedAt, DateTime? confirmedAt, string? source)
    {
        // Upsert on key. A null confirmedAt or source overwrites the stored value with NULL,
        // unlike the COALESCE-based updates elsewhere. Times are formatted with the invariant
        // culture.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO current_state (key, value, observed_at, confirmed_at, source)
VALUES ($k, $v, $oa, $ca, $src)
ON CONFLICT(key) DO UPDATE SET
    value = excluded.value,
    observed_at = excluded.observed_at,
    confirmed_at = excluded.confirmed_at,
    source = excluded.source;";
            cmd.Parameters.AddWithValue("$k", key); cmd.Parameters.AddWithValue("$v", value);
            cmd.Parameters.AddWithValue("$oa", observedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$ca", (object?)confirmedAt?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$src", (object?)source ?? DBNull.Value); cmd.ExecuteNonQuery(); }
    }

    public List<CurrentStateRow> GetCurrentStates()
    {
        // All current-state rows sorted by key. An unparseable observed_at reads back as now,
        // while a NULL confirmed_at stays null.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM current_state ORDER BY key;";
            using var r = cmd.ExecuteReader(); var list = new List<CurrentStateRow>();
            while (r.Read()) list.Add(new CurrentStateRow { Key = r.GetString(0), Value = r.GetString(1), ObservedAt = ParseDate(r.GetString(2)) ?? DateTime.Now,
                ConfirmedAt = r.IsDBNull(3) ? null : ParseDate(r.GetString(3)), Source = r.IsDBNull(4) ? null : r.GetString(4) });
            return list; }
    }

    public CurrentStateRow? GetCurrentState(string key)
    {
        // Returns null when the key has no row. The mapping is the same as in GetCurrentStates.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM current_state WHERE key = $k;"; cmd.Parameters.AddWithValue("$k", key);
            using var r = cmd.ExecuteReader(); if (!r.Read()) return null;
            return new CurrentStateRow { Key = r.GetString(0), Value = r.GetString(1), ObservedAt = ParseDate(r.GetString(2)) ?? DateTime.Now,
                ConfirmedAt = r.IsDBNull(3) ? null : ParseDate(r.GetString(3)), Source = r.IsDBNull(4) ? null : r.GetString(4) };
        }
    }

    // =====================================================================
    // 用户照片（profile_assets）
    // =====================================================================
    public long InsertProfileAsset(ProfileAsset a)
    {
        // created_at comes from the model, not from Now. Confirmed and IsPrimary are stored as 1
        // or 0, and a missing ConfirmedAt or SourceFileId is stored as NULL.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO profile_assets (asset_type, path, sha256, width, height, confirmed, is_primary, confirmed_at, created_at, source_note, photo_kind, source_file_id)
VALUES ($t, $p, $s, $w, $h, $cf, $ip, $ca, $cr, $sn, $pk, $sf);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$t", a.AssetType); cmd.Parameters.AddWithValue("$p", a.Path); cmd.Parameters.AddWithValue("$s", a.Sha256);
            cmd.Parameters.AddWithValue("$w", a.Width); cmd.Parameters.AddWithValue("$h", a.Height);
            cmd.Parameters.AddWithValue("$cf", a.Confirmed ? 1 : 0); cmd.Parameters.AddWithValue("$ip", a.IsPrimary ? 1 : 0);
            cmd.Parameters.AddWithValue("$ca", (object?)a.ConfirmedAt?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$cr", a.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("$sn", a.SourceNote); cmd.Parameters.AddWithValue("$pk", a.PhotoKind);
            cmd.Parameters.AddWithValue("$sf", (object?)a.SourceFileId ?? DBNull.Value);
            return Convert.ToInt64(cmd.ExecuteScalar()); }
    }
    public List<ProfileAsset> GetProfileAssets(string assetType = "profile_photo")
    {
        // Primary photos first, then newest by asset_id, for one asset type.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM profile_assets WHERE asset_type = $t ORDER BY is_primary DESC, asset_id DESC;"; cmd.Parameters.AddWithValue("$t", assetType);
            using var r = cmd.ExecuteReader(); var list = new List<ProfileAsset>();
            while (r.Read()) list.Add(ReadAsset(r)); return list; }
    }
    public ProfileAsset? GetPrimaryProfileAsset(string assetType = "profile_photo")
    {
        // Several rows of one type can carry is_primary = 1, for example after inserts with
        // IsPrimary set. The highest asset_id among them is returned.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM profile_assets WHERE asset_type = $t AND is_primary = 1 ORDER BY asset_id DESC LIMIT 1;"; cmd.Parameters.AddWithValue("$t", assetType);
            using var r = cmd.ExecuteReader(); return r.Read() ? ReadAsset(r) : null; }
    }
    public void SetPrimaryProfileAsset(long assetId, string assetType = "profile_photo")
    {
        // Clears the primary flag on every asset of the type, then marks the chosen asset primary
        // and confirmed, all in one transaction, so readers never see two primaries from this
        // call. If assetId matches no row, the type is left with no primary.
        lock (_lock) { using var conn = Open();
            using var tx = conn.BeginTransaction();
            using (var cmd = conn.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "UPDATE profile_assets SET is_primary = 0 WHERE asset_type = $t;"; cmd.Parameters.AddWithValue("$t", assetType); cmd.ExecuteNonQuery(); }
            using (var cmd = conn.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "UPDATE profile_assets SET is_primary = 1, confirmed = 1, confirmed_at = $ca WHERE asset_id = $id;"; cmd.Parameters.AddWithValue("$id", assetId); cmd.Parameters.AddWithValue("$ca", Now()); cmd.ExecuteNonQuery(); }
            tx.Commit(); }
    }

    public void RemoveProfileAsset(long assetId)
    {
        // Deletes the row only. Nothing here touches any file at the stored path.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM profile_assets WHERE asset_id = $id;";
            cmd.Parameters.AddWithValue("$id", assetId); cmd.ExecuteNonQuery(); }
    }

    /// <summary>清除指定照片的主照标记（批量取消正式照时使用；多张可同时取消）。</summary>
    public void ClearPrimaryProfileAsset(long assetId)
    {
        // Clears the flag on one asset only. Other primaries of the same type keep theirs.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE profile_assets SET is_primary = 0 WHERE asset_id = $id;";
            cmd.Parameters.AddWithValue("$id", assetId); cmd.ExecuteNonQuery(); }
    }

    /// <summary>按 ID 取单条照片</summary>
    public ProfileAsset? GetProfileAssetById(long assetId)
    {
        // Looks up a single asset by id, or returns null.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM profile_assets WHERE asset_id = $id;"; cmd.Parameters.AddWithValue("$id", assetId);
            using var r = cmd.ExecuteReader(); return r.Read() ? ReadAsset(r) : null; }
    }

    /// <summary>
    /// Reads by position. The FieldCount checks let the same reader handle a profile_assets table
    /// that ends before photo_kind or source_file_id, giving "" and null for those fields.
    /// </summary>
    private static ProfileAsset ReadAsset(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), AssetType = r.GetString(1), Path = r.GetString(2), Sha256 = r.GetString(3),
        Width = r.GetInt32(4), Height = r.GetInt32(5), Confirmed = r.GetInt32(6) == 1, IsPrimary = r.GetInt32(7) == 1,
        ConfirmedAt = r.IsDBNull(8) ? null : ParseDate(r.GetString(8)), CreatedAt = ParseDate(r.GetString(9)) ?? DateTime.Now,
        SourceNote = r.IsDBNull(10) ? "" : r.GetString(10),
        PhotoKind = r.FieldCount > 11 && !r.IsDBNull(11) ? r.GetString(11) : "",
        SourceFileId = r.FieldCount > 12 && !r.IsDBNull(12) ? r.GetInt64(12) : null
    };

    /// <summary>
    /// Confirming stamps confirmed_at with now, and unconfirming writes NULL, so confirmed_at is
    /// only set while confirmed is 1.
    /// </summary>
    public void UpdateProfileAssetKind(long assetId, string photoKind, bool confirmed)
    {
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE profile_assets SET photo_kind = $k, confirmed = $cf, confirmed_at = $ca WHERE asset_id = $id;";
            cmd.Parameters.AddWithValue("$k", photoKind); cmd.Parameters.AddWithValue("$cf", confirmed ? 1 : 0);
            cmd.Parameters.AddWithValue("$ca", confirmed ? Now() : DBNull.Value); cmd.Parameters.AddWithValue("$id", assetId); cmd.ExecuteNonQuery(); }
    }

    /// <summary>
    /// Changes only the status and updated_at. Nothing happens if the key is missing.
    /// </summary>
    public void UpdateIdentityStatus(string key, string status)
    {
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE user_identity SET verification_status = $vs, updated_at = $ua WHERE key = $k;";
            cmd.Parameters.AddWithValue("$vs", status); cmd.Parameters.AddWithValue("$ua", Now()); cmd.Parameters.AddWithValue("$k", key); cmd.ExecuteNonQuery(); }
    }
    /// <summary>
    /// Deletes the identity row for the key, if it exists.
    /// </summary>
    public void DeleteIdentityKey(string key)
    {
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM user_identity WHERE key = $k;"; cmd.Parameters.AddWithValue("$k", key); cmd.ExecuteNonQuery(); }
    }

    /// <summary>清理派生数据（重新分析前调用），保留 files 与「已确认」用户数据</summary>
    public void ClearDerivedData()
    {
        // Clears every table rebuilt by analysis: evidence before facts, and record evidence and
        // conflicts before archive records. It keeps files, confirmed identity rows, profile
        // assets, current state, tasks, AI usage and all credit tables. Live files go back to
        // INDEXED unless they are IGNORED or DUPLICATE. Everything runs as one command with no
        // explicit transaction.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"DELETE FROM evidence;
DELETE FROM facts;
DELETE FROM document_analysis;
DELETE FROM record_evidence;
DELETE FROM record_conflicts;
DELETE FROM archive_records;
DELETE FROM file_intelligence;
DELETE FROM user_identity WHERE verification_status != 'confirmed';
UPDATE files SET status = 'INDEXED' WHERE deleted = 0 AND status NOT IN ('IGNORED','DUPLICATE');";
            cmd.ExecuteNonQuery(); }
    }

    /// <summary>档案记录按状态（已确认/候选/冲突/已拒绝）计数。</summary>
    public (int Confirmed, int Candidate, int Conflict, int Rejected) GetRecordStats()
    {
        // One row of subqueries counting the four record statuses. Any other status value is not
        // counted.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT
  (SELECT COUNT(*) FROM archive_records WHERE status = 'confirmed'),
  (SELECT COUNT(*) FROM archive_records WHERE status = 'candidate'),
  (SELECT COUNT(*) FROM archive_records WHERE status = 'conflict'),
  (SELECT COUNT(*) FROM archive_records WHERE status = 'rejected');";
            using var r = cmd.ExecuteReader(); r.Read();
            return (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3)); }
    }

    /// <summary>
    /// Counts pending and deferred conflicts, using the same rule for open as GetOpenConflicts.
    /// </summary>
    public int CountOpenConflicts()
    {
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM record_conflicts WHERE resolution IN ('pending','deferred');";
            return Convert.ToInt32(cmd.ExecuteScalar()); }
    }

    /// <summary>分析失败文件列表：返回原文件 + 失败原因。</summary>
    public List<(ArchiveFile File, string? FailReason)> GetAnalysisFailures()
    {
        // The LEFT JOIN keeps failed files that have no FAILED analysis row, giving them a null
        // reason. A file with several FAILED analyses appears once for each such row.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT f.*, a.summary FROM files f
LEFT JOIN document_analysis a ON a.file_id = f.file_id AND a.status = 'FAILED'
WHERE f.deleted = 0 AND f.status IN ('ERROR','ANALYSIS_ERROR')
ORDER BY f.file_id DESC;";
            using var rd = cmd.ExecuteReader(); var list = new List<(ArchiveFile, string?)>();
            // The file is mapped by column name. The reason is taken by position from column 16
            // when the result has more than 16 columns, and is null otherwise.
            while (rd.Read()) { var f = ReadFile(rd); var reason = rd.FieldCount > 16 ? (rd.IsDBNull(16) ? null : rd.GetString(16)) : null; list.Add((f, reason)); }
            return list; }
    }

    /// <summary>
    /// Reads columns by name. Type and status are parsed ignoring case because they are stored
    /// lowercase. An unknown type becomes Other and an unknown status becomes Candidate.
    /// </summary>
    private static ArchiveRecord ReadRecord(SqliteDataReader r)
    {
        // attributes_json 可能为 NULL，此时按空字符串处理
        string attrs = "";
        // The ordinal is looked up once and reused for both the null check and the read.
        var ord = r.GetOrdinal("attributes_json");
        if (!r.IsDBNull(ord)) attrs = r.GetString(ord);
        return new ArchiveRecord {
            RecordId = r.GetInt64(r.GetOrdinal("record_id")),
            RecordType = Enum.TryParse<RecordType>(r.GetString(r.GetOrdinal("record_type")), true, out var rt2) ? rt2 : RecordType.Other,
            Title = r.GetString(r.GetOrdinal("title")),
            Summary = r.IsDBNull(r.GetOrdinal("summary")) ? null : r.GetString(r.GetOrdinal("summary")),
            StartDate = r.IsDBNull(r.GetOrdinal("start_date")) ? null : r.GetString(r.GetOrdinal("start_date")),
            EndDate = r.IsDBNull(r.GetOrdinal("end_date")) ? null : r.GetString(r.GetOrdinal("end_date")),
            Status = Enum.TryParse<RecordStatus>(r.GetString(r.GetOrdinal("status")), true, out var st) ? st : RecordStatus.Candidate,
            Confidence = r.GetDouble(r.GetOrdinal("confidence")),
            SubjectIsUser = r.GetInt64(r.GetOrdinal("subject_is_user")) != 0,
            Signature = r.GetString(r.GetOrdinal("signature")),
            AttributesJson = attrs,
            CreatedAt = ParseDate(r.GetString(r.GetOrdinal("created_at"))) ?? DateTime.Now,
            UpdatedAt = ParseDate(r.GetString(r.GetOrdinal("updated_at"))) ?? DateTime.Now
        };
    }

    /// <summary>
    /// Reads by position in table order: evidence_id, record_id, file_id, file_name, field, page,
    /// sheet, cell, evidence_text, confidence, source_missing. Any reordering of those columns
    /// breaks every caller.
    /// </summary>
    private static RecordEvidence ReadRecordEvidence(SqliteDataReader r) => new()
    {
        EvidenceId = r.GetInt64(0),
        RecordId = r.GetInt64(1),
        FileId = r.GetInt64(2),
        FileName = r.IsDBNull(3) ? "" : r.GetString(3),
        Field = r.IsDBNull(4) ? null : r.GetString(4),
        Page = r.IsDBNull(5) ? null : r.GetInt32(5),
        Sheet = r.IsDBNull(6) ? null : r.GetString(6),
        Cell = r.IsDBNull(7) ? null : r.GetString(7),
        EvidenceText = r.IsDBNull(8) ? null : r.GetString(8),
        Confidence = r.IsDBNull(9) ? 0 : r.GetDouble(9),
        SourceMissing = r.GetInt64(10) != 0
    };

    /// <summary>
    /// Reads by position. OptionAFile, OptionBFile and the two option texts are read as required
    /// strings, while file ids, manual value and resolved_at may be NULL.
    /// </summary>
    private static RecordConflict ReadConflict(SqliteDataReader r) => new() {
        ConflictId = r.GetInt64(0), RecordId = r.GetInt64(1), Field = r.GetString(2),
        OptionAText = r.GetString(3), OptionBText = r.GetString(4),
        OptionAFileId = r.IsDBNull(5) ? null : r.GetInt64(5), OptionBFileId = r.IsDBNull(6) ? null : r.GetInt64(6),
        OptionAFile = r.GetString(7), OptionBFile = r.GetString(8),
        Resolution = r.GetString(9), ManualValue = r.IsDBNull(10) ? null : r.GetString(10),
        CreatedAt = ParseDate(r.GetString(11)) ?? DateTime.Now,
        ResolvedAt = ParseDate(r.IsDBNull(12) ? null : r.GetString(12))
    };

    // =====================================================================
    // V3：数据库备份、最近 N 天花费、文件智能
    // =====================================================================

    public void Dispose() { }

    /// <summary>
    /// Uses SQLite's online backup through BackupDatabase to copy the whole database into the file
    /// at backupPath, replacing that file's database content. The lock keeps this instance from
    /// writing during the copy.
    /// </summary>
    public void BackupTo(string backupPath)
    {
        lock (_lock) { using var src = Open(); using var dst = new SqliteConnection($"Data Source={backupPath}"); dst.Open(); src.BackupDatabase(dst); }
    }

    public double GetCostSince(DateTime since)
    {
        // Compares created_at as text against since, formatted the same way. That works because
        // the format sorts chronologically. since should be local time, like the stored values.
        // Returns 0 when no row matches.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(SUM(estimated_cost_cny), 0) FROM ai_usage WHERE created_at >= $t;";
            cmd.Parameters.AddWithValue("$t", since.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            return Convert.ToDouble(cmd.ExecuteScalar()); }
    }

    public void UpsertFileIntelligence(FileIntelligence fi)
    {
        // Upsert keyed on file_id. An existing row is updated in place, so its intelligence_id is
        // kept. List fields are stored as JSON arrays, and ContentKind is stored as its lowercased
        // enum name, which ParseContentKind maps back.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO file_intelligence (file_id, sha256, content_kind, document_kind, mime_type,
    short_summary, detailed_summary, keywords_json, entities_json, search_terms_json,
    contains_text, contains_images, contains_people, people_count, visual_primary_subject,
    photo_candidate_type, document_category, possible_user_information_json,
    processing_status, processing_error, analysis_model, analysis_version, analyzed_at,
    page_total, page_processed, chunks_total, chunks_processed,
    is_portrait, photo_library_eligibility, is_card_like, important_text_summary, search_text)
VALUES ($fid, $sha, $ck, $dk, $mt, $ss, $ds, $kw, $ent, $st,
    $ct, $ci, $cp, $pc, $vs, $pct, $dc, $pui,
    $ps, $pe, $am, $av, $at,
    $pt, $pp, $cht, $chp, $ipr, $ple, $icl, $its, $stx)
ON CONFLICT(file_id) DO UPDATE SET
    sha256=excluded.sha256, content_kind=excluded.content_kind, document_kind=excluded.document_kind,
    mime_type=excluded.mime_type, short_summary=excluded.short_summary, detailed_summary=excluded.detailed_summary,
    keywords_json=excluded.keywords_json, entities_json=excluded.entities_json, search_terms_json=excluded.search_terms_json,
    contains_text=excluded.contains_text, contains_images=excluded.contains_images, contains_people=excluded.contains_people,
    people_count=excluded.people_count, visual_primary_subject=excluded.visual_primary_subject,
    photo_candidate_type=excluded.photo_candidate_type, document_category=excluded.document_category,
    possible_user_information_json=excluded.possible_user_information_json,
    processing_status=excluded.processing_status, processing_error=excluded.processing_error,
    analysis_model=excluded.analysis_model, analysis_version=excluded.analysis_version, analyzed_at=excluded.analyzed_at,
    page_total=excluded.page_total, page_processed=excluded.page_processed,
    chunks_total=excluded.chunks_total, chunks_processed=excluded.chunks_processed,
    is_portrait=excluded.is_portrait, photo_library_eligibility=excluded.photo_library_eligibility,
    is_card_like=excluded.is_card_like, important_text_summary=excluded.important_text_summary,
    search_text=excluded.search_text;";
            cmd.Parameters.AddWithValue("$fid", fi.FileId); cmd.Parameters.AddWithValue("$sha", fi.Sha256);
            // Example: ContentKind.ScannedPdf is stored as "scannedpdf", which ParseContentKind
            // accepts alongside "scanned_pdf".
            cmd.Parameters.AddWithValue("$ck", fi.ContentKind.ToString().ToLowerInvariant()); cmd.Parameters.AddWithValue("$dk", (object?)fi.DocumentKind ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$mt", (object?)fi.MimeType ?? DBNull.Value); cmd.Parameters.AddWithValue("$ss", (object?)fi.ShortSummary ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ds", (object?)fi.DetailedSummary ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$kw", JsonSerializer.Serialize(fi.Keywords)); cmd.Parameters.AddWithValue("$ent", JsonSerializer.Serialize(fi.Entities));
            cmd.Parameters.AddWithValue("$st", JsonSerializer.Serialize(fi.SearchTerms));
            cmd.Parameters.AddWithValue("$ct", fi.ContainsText ? 1 : 0); cmd.Parameters.AddWithValue("$ci", fi.ContainsImages ? 1 : 0);
            cmd.Parameters.AddWithValue("$cp", fi.ContainsPeople ? 1 : 0); cmd.Parameters.AddWithValue("$pc", fi.PeopleCount);
            cmd.Parameters.AddWithValue("$vs", (object?)fi.VisualPrimarySubject ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pct", (object?)fi.PhotoCandidateType ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$dc", (object?)fi.DocumentCategory ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pui", JsonSerializer.Serialize(fi.PossibleUserInformation));
            cmd.Parameters.AddWithValue("$ps", fi.ProcessingStatus.ToString()); cmd.Parameters.AddWithValue("$pe", (object?)fi.ProcessingError ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$am", (object?)fi.AnalysisModel ?? DBNull.Value); cmd.Parameters.AddWithValue("$av", (object?)fi.AnalysisVersion ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$at", (object?)fi.AnalyzedAt?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$pt", fi.PageTotal); cmd.Parameters.AddWithValue("$pp", fi.PageProcessed);
            cmd.Parameters.AddWithValue("$cht", fi.ChunksTotal); cmd.Parameters.AddWithValue("$chp", fi.ChunksProcessed);
            // A nullable bool becomes 1, 0 or NULL. A NULL reads back as null in
            // ReadFileIntelligence, so all three states survive the round trip.
            cmd.Parameters.AddWithValue("$ipr", (object?)(fi.IsPortrait == null ? (int?)null : (fi.IsPortrait.Value ? 1 : 0)) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$ple", (object?)(fi.PhotoLibraryEligibility == null ? (int?)null : (fi.PhotoLibraryEligibility.Value ? 1 : 0)) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$icl", fi.IsCardLike ? 1 : 0); cmd.Parameters.AddWithValue("$its", (object?)fi.ImportantTextSummary ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$stx", fi.SearchText);
            cmd.ExecuteNonQuery(); }
    }

    public FileIntelligence? GetFileIntelligence(long fileId)
    {
        // Returns the single row for the file, or null.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM file_intelligence WHERE file_id = $fid;"; cmd.Parameters.AddWithValue("$fid", fileId);
            using var r = cmd.ExecuteReader(); return r.Read() ? ReadFileIntelligence(r) : null; }
    }

    public List<FileIntelligence> GetAllFileIntelligence()
    {
        // Every row, ordered by intelligence_id.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM file_intelligence ORDER BY intelligence_id;";
            using var r = cmd.ExecuteReader(); var list = new List<FileIntelligence>();
            while (r.Read()) list.Add(ReadFileIntelligence(r)); return list; }
    }

    public void DeleteFileIntelligence(long fileId)
    {
        // Deletes the row for the file, if one exists.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM file_intelligence WHERE file_id = $fid;"; cmd.Parameters.AddWithValue("$fid", fileId); cmd.ExecuteNonQuery(); }
    }

    public (int Understood, int NotUnderstood, int Failed, int NeedsConfirm, int Unsupported) GetIntelligenceStats()
    {
        // Tallies four processing statuses from file_intelligence. Any other status, such as
        // INDEXED or UNDERSTANDING, is left out of the tallies and so ends up in NotUnderstood.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT processing_status, COUNT(*) FROM file_intelligence GROUP BY processing_status;";
            using var r = cmd.ExecuteReader();
            int u = 0, f = 0, ns = 0, un = 0;
            while (r.Read()) { var s = r.GetString(0); var n = r.GetInt32(1);
                switch (s) { case "UNDERSTOOD": u += n; break; case "FAILED": f += n; break; case "NEEDS_CONFIRM": ns += n; break; case "UNSUPPORTED": un += n; break; } }
            // 部分文件在 file_intelligence 中没有条目，此处以 files 为基准计算未理解文件数，
            // 保证总文件数 = 已理解 + 未理解 + 失败 + 待确认 + 不支持。
            int total = 0;
            // A second connection is opened while the first is still open, to count the files that
            // should have intelligence: live files that are not ignored or duplicate.
            using (var c2 = Open()) { using var cmd2 = c2.CreateCommand();
                cmd2.CommandText = "SELECT COUNT(*) FROM files WHERE deleted = 0 AND status NOT IN ('IGNORED','DUPLICATE');";
                total = Convert.ToInt32(cmd2.ExecuteScalar()); }
            // Files with no intelligence row count as not understood. Example: 100 eligible files
            // with 60 understood, 5 failed, 10 needing confirmation and 5 unsupported give 20.
            // Math.Max stops the result going negative when intelligence rows outnumber the
            // eligible files.
            var notUnderstood = Math.Max(0, total - u - f - ns - un);
            return (u, notUnderstood, f, ns, un); }
    }

    /// <summary>
    /// Blank text, a JSON null and any text that fails to parse as a string array all become an
    /// empty list, so a bad column never throws.
    /// </summary>
    internal static List<string> ParseStringList(string s) { if (string.IsNullOrWhiteSpace(s)) return new(); try { return JsonSerializer.Deserialize<List<string>>(s) ?? new(); } catch { return new(); } }
    /// <summary>
    /// Case-insensitive, and accepts both the underscore and the joined spellings. Null or any
    /// other value becomes Unknown.
    /// </summary>
    internal static ContentKind ParseContentKind(string s) => (s ?? "").ToLowerInvariant() switch { "text" => ContentKind.Text, "image" => ContentKind.Image, "scanned_pdf" or "scannedpdf" => ContentKind.ScannedPdf, "mixed_pdf" or "mixedpdf" => ContentKind.MixedPdf, "textwithimages" or "text_with_images" => ContentKind.TextWithImages, _ => ContentKind.Unknown };
    /// <summary>
    /// Case-insensitive after uppercasing. Anything not listed becomes Pending. A stored "Pending"
    /// uppercases to "PENDING", which is not listed, and so also becomes Pending.
    /// </summary>
    internal static IntelligenceStatus ParseIntelligenceStatus(string s) => (s ?? "").ToUpperInvariant() switch {
        "INDEXED" => IntelligenceStatus.INDEXED, "CONTENT_EXTRACTED" => IntelligenceStatus.CONTENT_EXTRACTED, "UNDERSTANDING" => IntelligenceStatus.UNDERSTANDING,
        "UNDERSTOOD" => IntelligenceStatus.UNDERSTOOD, "NEEDS_CONFIRM" => IntelligenceStatus.NEEDS_CONFIRM, "FAILED" => IntelligenceStatus.FAILED,
        "UNSUPPORTED" => IntelligenceStatus.UNSUPPORTED, _ => IntelligenceStatus.Pending
    };

    /// <summary>
    /// Reads columns by name. The boolean columns count as true only when they hold 1, and the JSON
    /// list columns go through ParseStringList, so malformed JSON becomes an empty list.
    /// </summary>
    private static FileIntelligence ReadFileIntelligence(SqliteDataReader r) => new()
    {
        IntelligenceId = r.GetInt64(r.GetOrdinal("intelligence_id")), FileId = r.GetInt64(r.GetOrdinal("file_id")), Sha256 = r.GetString(r.GetOrdinal("sha256")),
        ContentKind = ParseContentKind(r.GetString(r.GetOrdinal("content_kind"))),
        DocumentKind = r.IsDBNull(r.GetOrdinal("document_kind")) ? null : r.GetString(r.GetOrdinal("document_kind")),
        MimeType = r.IsDBNull(r.GetOrdinal("mime_type")) ? null : r.GetString(r.GetOrdinal("mime_type")),
        ShortSummary = r.IsDBNull(r.GetOrdinal("short_summary")) ? null : r.GetString(r.GetOrdinal("short_summary")),
        DetailedSummary = r.IsDBNull(r.GetOrdinal("detailed_summary")) ? null : r.GetString(r.GetOrdinal("detailed_summary")),
        ContainsText = !r.IsDBNull(r.GetOrdinal("contains_text")) && r.GetInt32(r.GetOrdinal("contains_text")) == 1,
        ContainsImages = !r.IsDBNull(r.GetOrdinal("contains_images")) && r.GetInt32(r.GetOrdinal("contains_images")) == 1,
        ContainsPeople = !r.IsDBNull(r.GetOrdinal("contains_people")) && r.GetInt32(r.GetOrdinal("contains_people")) == 1,
        PeopleCount = r.GetInt32(r.GetOrdinal("people_count")),
        VisualPrimarySubject = r.IsDBNull(r.GetOrdinal("visual_primary_subject")) ? null : r.GetString(r.GetOrdinal("visual_primary_subject")),
        PhotoCandidateType = r.IsDBNull(r.GetOrdinal("photo_candidate_type")) ? null : r.GetString(r.GetOrdinal("photo_candidate_type")),
        DocumentCategory = r.IsDBNull(r.GetOrdinal("document_category")) ? null : r.GetString(r.GetOrdinal("document_category")),
        ProcessingStatus = ParseIntelligenceStatus(r.GetString(r.GetOrdinal("processing_status"))),
        ProcessingError = r.IsDBNull(r.GetOrdinal("processing_error")) ? null : r.GetString(r.GetOrdinal("processing_error")),
        AnalysisModel = r.IsDBNull(r.GetOrdinal("analysis_model")) ? null : r.GetString(r.GetOrdinal("analysis_model")),
        AnalysisVersion = r.IsDBNull(r.GetOrdinal("analysis_version")) ? null : r.GetString(r.GetOrdinal("analysis_version")),
        AnalyzedAt = r.IsDBNull(r.GetOrdinal("analyzed_at")) ? null : ParseDate(r.GetString(r.GetOrdinal("analyzed_at"))),
        PageTotal = r.GetInt32(r.GetOrdinal("page_total")), PageProcessed = r.GetInt32(r.GetOrdinal("page_processed")),
        ChunksTotal = r.GetInt32(r.GetOrdinal("chunks_total")), ChunksProcessed = r.GetInt32(r.GetOrdinal("chunks_processed")),
        IsPortrait = r.IsDBNull(r.GetOrdinal("is_portrait")) ? null : (r.GetInt32(r.GetOrdinal("is_portrait")) == 1),
        PhotoLibraryEligibility = r.IsDBNull(r.GetOrdinal("photo_library_eligibility")) ? null : (r.GetInt32(r.GetOrdinal("photo_library_eligibility")) == 1),
        IsCardLike = r.GetInt32(r.GetOrdinal("is_card_like")) == 1,
        ImportantTextSummary = r.IsDBNull(r.GetOrdinal("important_text_summary")) ? null : r.GetString(r.GetOrdinal("important_text_summary")),
        SearchText = r.GetString(r.GetOrdinal("search_text")),
        Keywords = ParseStringList(r.GetString(r.GetOrdinal("keywords_json"))), Entities = ParseStringList(r.GetString(r.GetOrdinal("entities_json"))),
        SearchTerms = ParseStringList(r.GetString(r.GetOrdinal("search_terms_json"))), PossibleUserInformation = ParseStringList(r.GetString(r.GetOrdinal("possible_user_information_json")))
    };

    // =====================================================================
    // V3 积分账本
    // =====================================================================

    /// <summary>读取钱包，不存在时返回 null。</summary>
    public CreditWallet? GetWallet(string subjectType, string subjectId)
    {
        // Columns are read by position: type, id, balance, reserved, created, updated. Returns
        // null when the subject has no wallet.
        lock (_lock) {
            using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM credit_wallet WHERE billing_subject_type = $t AND billing_subject_id = $i;";
            cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
            using var r = cmd.ExecuteReader();
            return r.Read() ? new CreditWallet {
                SubjectType = r.GetString(0), SubjectId = r.GetString(1), Balance = r.GetInt32(2), ReservedBalance = r.GetInt32(3),
                CreatedAt = ParseDate(r.GetString(4)) ?? DateTime.Now, UpdatedAt = ParseDate(r.GetString(5)) ?? DateTime.Now
            } : null;
        }
    }

    /// <summary>确保钱包存在并在首次创建时发放赠送积分（原子操作）。</summary>
    public int EnsureWalletWithGrant(string subjectType, string subjectId, int grantCredits, string grantReason,
        string referenceId, string? metadataJson = null)
    {
        // Creates the wallet with the grant as its opening balance and writes a matching ledger
        // row, all in one transaction. When the wallet already exists, nothing is granted and the
        // current balance is returned. Example: a new subject with grant 50 gets balance 50 and a
        // ledger row of delta 50 from 0 to 50, and a repeat call just returns 50.
        lock (_lock) {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            var now = Now();
            // 仅当钱包不存在时插入并记一笔赠送
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO credit_wallet (billing_subject_type, billing_subject_id, balance, reserved_balance, created_at, updated_at)
VALUES ($t, $i, $b, 0, $now, $now)
ON CONFLICT(billing_subject_type, billing_subject_id) DO NOTHING;";
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                cmd.Parameters.AddWithValue("$b", grantCredits); cmd.Parameters.AddWithValue("$now", now);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                // changes() reports the rows changed by the latest write on this connection. It is
                // 1 only if the INSERT above created the wallet, and 0 when DO NOTHING kept the
                // existing row.
                cmd.CommandText = "SELECT changes();";
                var inserted = Convert.ToInt64(cmd.ExecuteScalar());
                // A zero or negative grant still creates the wallet but writes no ledger row.
                if (inserted > 0 && grantCredits > 0) {
                    cmd.CommandText = @"INSERT INTO credit_ledger (billing_subject_type, billing_subject_id, product_code, feature_code, delta, balance_before, balance_after, reason, reference_id, created_at, metadata_json)
VALUES ($t, $i, 'document_assistant', 'dev_grant', $d, 0, $b, $rs, $rid, $now, $md);";
                    cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                    cmd.Parameters.AddWithValue("$d", grantCredits); cmd.Parameters.AddWithValue("$b", grantCredits);
                    cmd.Parameters.AddWithValue("$rs", grantReason); cmd.Parameters.AddWithValue("$rid", referenceId);
                    cmd.Parameters.AddWithValue("$now", now); cmd.Parameters.AddWithValue("$md", metadataJson ?? "{}");
                    cmd.ExecuteNonQuery();
                }
            }
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT balance FROM credit_wallet WHERE billing_subject_type = $t AND billing_subject_id = $i;";
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                // Read inside the same transaction, so the value matches what is committed next.
                var bal = Convert.ToInt32(cmd.ExecuteScalar());
                tx.Commit();
                return bal;
            }
        }
    }

    /// <summary>
    /// Charges at most the current balance and records the charge once per reference. Returns
    /// Duplicate, the signed delta and the balance after.
    /// </summary>
    public (bool Duplicate, int Delta, int BalanceAfter) TryChargeWithIdempotency(string subjectType, string subjectId,
        int credits, string referenceId, string featureCode, string reason, string? taskId,
        double? actualCost, string? metadataJson)
    {
        lock (_lock) {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            // 幂等：已存在相同 reference 则直接返回
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT delta, balance_after FROM credit_ledger WHERE billing_subject_type = $t AND billing_subject_id = $i AND reference_id = $r;";
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                cmd.Parameters.AddWithValue("$r", referenceId);
                using var r = cmd.ExecuteReader();
                // A reference already in the ledger returns the stored delta and balance with
                // Duplicate true and changes nothing. The reader is closed before the commit.
                if (r.Read()) { var d = r.GetInt32(0); var b = r.GetInt32(1); r.Close(); tx.Commit(); return (true, d, b); }
            }
            // 读取当前余额
            int balanceBefore;
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT balance FROM credit_wallet WHERE billing_subject_type = $t AND billing_subject_id = $i;";
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                var obj = cmd.ExecuteScalar();
                // A missing wallet counts as balance 0. The charge is then 0, a ledger row is
                // still written, and the wallet UPDATE below matches no row.
                balanceBefore = obj == null || obj is DBNull ? 0 : Convert.ToInt32(obj);
            }
            // The charge never drives the balance below zero, and reserved_balance is not
            // considered. Example: balance 30 and credits 50 give delta -30 and balance 0. A
            // negative credits value gives a positive delta.
            var chargeActual = -Math.Min(credits, balanceBefore);
            var balanceAfter = balanceBefore + chargeActual;
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO credit_ledger (billing_subject_type, billing_subject_id, product_code, feature_code, delta, balance_before, balance_after, reason, reference_id, task_id, actual_ai_cost_cny, metadata_json, created_at)
VALUES ($t, $i, 'document_assistant', $f, $d, $bb, $ba, $rs, $r, $tk, $ac, $md, $now);";
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                cmd.Parameters.AddWithValue("$f", featureCode);
                cmd.Parameters.AddWithValue("$d", chargeActual); cmd.Parameters.AddWithValue("$bb", balanceBefore); cmd.Parameters.AddWithValue("$ba", balanceAfter);
                cmd.Parameters.AddWithValue("$rs", reason); cmd.Parameters.AddWithValue("$r", referenceId);
                cmd.Parameters.AddWithValue("$tk", (object?)taskId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ac", (object?)actualCost ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$md", metadataJson ?? "{}"); cmd.Parameters.AddWithValue("$now", Now());
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE credit_wallet SET balance = $b, updated_at = $now WHERE billing_subject_type = $t AND billing_subject_id = $i;";
                cmd.Parameters.AddWithValue("$b", balanceAfter); cmd.Parameters.AddWithValue("$now", Now());
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                cmd.ExecuteNonQuery();
            }
            // The ledger row and the wallet update commit together, so the two stay in step.
            tx.Commit();
            return (false, chargeActual, balanceAfter);
        }
    }

    /// <summary>预留积分（提交异步任务时）；余额不足抛 CreditInsufficientException。</summary>
    public void ReserveCredits(string subjectType, string subjectId, int credits, string referenceId)
    {
        // Reserving only raises reserved_balance and writes no ledger row. Available credit is
        // balance minus reserved. Example: balance 100 with 70 reserved leaves 30, so reserving 40
        // throws CreditInsufficientException with available 30.
        lock (_lock) {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            int balance, reserved;
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT balance, reserved_balance FROM credit_wallet WHERE billing_subject_type = $t AND billing_subject_id = $i;";
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                using var r = cmd.ExecuteReader();
                // A missing wallet is reported as insufficient credit with available 0, and the
                // reader is closed before the rollback.
                if (!r.Read()) { r.Close(); tx.Rollback(); throw new CreditInsufficientException(0, credits, "积分余额不足"); }
                balance = r.GetInt32(0); reserved = r.GetInt32(1);
            }
            var available = balance - reserved;
            if (available < credits) { tx.Rollback(); throw new CreditInsufficientException(available, credits, $"积分不足：可用 {available}，需要预留 {credits}"); }
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE credit_wallet SET reserved_balance = reserved_balance + $c, updated_at = $now WHERE billing_subject_type = $t AND billing_subject_id = $i;";
                cmd.Parameters.AddWithValue("$c", credits); cmd.Parameters.AddWithValue("$now", Now());
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>结算任务积分：释放预留 + 实际扣费。</summary>
    public (bool Duplicate, int Delta, int BalanceAfter) SettleReservation(string subjectType, string subjectId,
        int reservedCredits, int actualCredits, string referenceId, string featureCode, string reason,
        string? taskId, double? actualCost, string? metadataJson)
    {
        // Releases the reservation and then charges at most the balance, both in one transaction.
        // Example: balance 100, reserved 40, actual 25 leaves reserved 0 (when this was the only
        // reservation), a delta of -25 and a balance of 75. On a reference already settled, the
        // reservation is released again before the stored row is returned.
        lock (_lock) {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            // 幂等：已结算则返回原记录
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT delta, balance_after FROM credit_ledger WHERE billing_subject_type = $t AND billing_subject_id = $i AND reference_id = $r;";
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                cmd.Parameters.AddWithValue("$r", referenceId);
                using var r = cmd.ExecuteReader();
                if (r.Read()) { var d = r.GetInt32(0); var b = r.GetInt32(1); r.Close(); ReleaseReservedInternal(conn, tx, subjectType, subjectId, reservedCredits); tx.Commit(); return (true, d, b); }
            }
            // 释放预留
            ReleaseReservedInternal(conn, tx, subjectType, subjectId, reservedCredits);
            // 读取余额
            int balanceBefore;
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT balance FROM credit_wallet WHERE billing_subject_type = $t AND billing_subject_id = $i;";
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                var obj = cmd.ExecuteScalar();
                balanceBefore = obj == null || obj is DBNull ? 0 : Convert.ToInt32(obj);
            }
            // Uses the same capping rule as TryChargeWithIdempotency: the charge is at most the
            // balance, so the balance never goes negative.
            var chargeActual = -Math.Min(actualCredits, balanceBefore);
            var balanceAfter = balanceBefore + chargeActual;
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO credit_ledger (billing_subject_type, billing_subject_id, product_code, feature_code, delta, balance_before, balance_after, reason, reference_id, task_id, actual_ai_cost_cny, metadata_json, created_at)
VALUES ($t, $i, 'document_assistant', $f, $d, $bb, $ba, $rs, $r, $tk, $ac, $md, $now);";
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                cmd.Parameters.AddWithValue("$f", featureCode);
                cmd.Parameters.AddWithValue("$d", chargeActual); cmd.Parameters.AddWithValue("$bb", balanceBefore); cmd.Parameters.AddWithValue("$ba", balanceAfter);
                cmd.Parameters.AddWithValue("$rs", reason); cmd.Parameters.AddWithValue("$r", referenceId);
                cmd.Parameters.AddWithValue("$tk", (object?)taskId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$ac", (object?)actualCost ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$md", metadataJson ?? "{}"); cmd.Parameters.AddWithValue("$now", Now());
                cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE credit_wallet SET balance = $b, updated_at = $now WHERE billing_subject_type = $t AND billing_subject_id = $i;";
                cmd.Parameters.AddWithValue("$b", balanceAfter); cmd.Parameters.AddWithValue("$now", Now());
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return (false, chargeActual, balanceAfter);
        }
    }

    /// <summary>释放预留积分（取消/失败时，不扣费）。</summary>
    public void ReleaseReserved(string subjectType, string subjectId, int credits)
    {
        // Runs ReleaseReservedInternal in its own transaction. No ledger row is written and the
        // balance is unchanged.
        lock (_lock) {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            ReleaseReservedInternal(conn, tx, subjectType, subjectId, credits);
            tx.Commit();
        }
    }

    /// <summary>
    /// Uses the caller's connection and transaction, so it commits or rolls back with the caller.
    /// MAX(0, …) clamps the result: reserved 10 released by 15 ends at 0. A missing wallet makes
    /// this a no-op.
    /// </summary>
    private static void ReleaseReservedInternal(SqliteConnection c, SqliteTransaction tx, string subjectType, string subjectId, int credits)
    {
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE credit_wallet SET reserved_balance = MAX(0, reserved_balance - $c), updated_at = $now WHERE billing_subject_type = $t AND billing_subject_id = $i;";
        cmd.Parameters.AddWithValue("$c", credits); cmd.Parameters.AddWithValue("$now", Now());
        cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
        cmd.ExecuteNonQuery();
    }

    public List<CreditLedgerEntry> GetLedger(string subjectType, string subjectId, int limit = 100)
    {
        // Newest entries first by ledger_id, read by position in table order. NULL metadata
        // becomes "{}".
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM credit_ledger WHERE billing_subject_type = $t AND billing_subject_id = $i ORDER BY ledger_id DESC LIMIT $l;";
            cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId); cmd.Parameters.AddWithValue("$l", limit);
            using var r = cmd.ExecuteReader(); var list = new List<CreditLedgerEntry>();
            while (r.Read()) list.Add(new CreditLedgerEntry { LedgerId = r.GetInt64(0), SubjectType = r.GetString(1), SubjectId = r.GetString(2),
                ProductCode = r.GetString(3), FeatureCode = r.GetString(4), Delta = r.GetInt32(5), BalanceBefore = r.GetInt32(6),
                BalanceAfter = r.GetInt32(7), Reason = r.GetString(8), ReferenceId = r.GetString(9),
                TaskId = r.IsDBNull(10) ? null : r.GetString(10),
                ActualAiCostCny = r.IsDBNull(11) ? null : r.GetDouble(11),
                MetadataJson = r.IsDBNull(12) ? "{}" : r.GetString(12),
                CreatedAt = ParseDate(r.GetString(13)) ?? DateTime.Now });
            return list; }
    }

    /// <summary>功能定价（credit_pricing 表）。</summary>
    public CreditPricing? GetPricing(string featureCode)
    {
        // Reads by position. Enabled is true only when the stored value is 1. Returns null when
        // the feature has no pricing row.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM credit_pricing WHERE feature_code = $f;"; cmd.Parameters.AddWithValue("$f", featureCode);
            using var r = cmd.ExecuteReader(); return r.Read() ? new CreditPricing {
                FeatureCode = r.GetString(0), PricingStrategy = r.GetString(1), MinimumCredits = r.GetInt32(2),
                CostMultiplier = r.GetDouble(3), RoundingRule = r.GetString(4), Enabled = r.GetInt32(5) == 1,
                UpdatedAt = ParseDate(r.GetString(6)) ?? DateTime.Now
            } : null; }
    }

    public void UpsertPricing(CreditPricing p)
    {
        // Upsert on feature_code. Every column is overwritten and updated_at is refreshed.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO credit_pricing (feature_code, pricing_strategy, minimum_credits, cost_multiplier, rounding_rule, enabled, updated_at)
VALUES ($f, $s, $m, $cm, $rr, $e, $now)
ON CONFLICT(feature_code) DO UPDATE SET
    pricing_strategy=excluded.pricing_strategy, minimum_credits=excluded.minimum_credits,
    cost_multiplier=excluded.cost_multiplier, rounding_rule=excluded.rounding_rule,
    enabled=excluded.enabled, updated_at=excluded.updated_at;";
            cmd.Parameters.AddWithValue("$f", p.FeatureCode); cmd.Parameters.AddWithValue("$s", p.PricingStrategy);
            cmd.Parameters.AddWithValue("$m", p.MinimumCredits); cmd.Parameters.AddWithValue("$cm", p.CostMultiplier);
            cmd.Parameters.AddWithValue("$rr", p.RoundingRule); cmd.Parameters.AddWithValue("$e", p.Enabled ? 1 : 0);
            cmd.Parameters.AddWithValue("$now", Now()); cmd.ExecuteNonQuery(); }
    }

    /// <summary>累计已扣积分（账本内所有负数变动绝对值之和）。</summary>
    public int GetChargedTotal(string subjectType, string subjectId)
    {
        // Adds up the negated negative deltas only, so grants do not reduce the total. Example:
        // deltas -30, -5 and +50 give 35.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(SUM(-delta), 0) FROM credit_ledger WHERE billing_subject_type = $t AND billing_subject_id = $i AND delta < 0;";
            cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
            return Convert.ToInt32(cmd.ExecuteScalar()); }
    }

    /// <summary>内部成本统计：累计 AI 花费（CNY 估算）。</summary>
    public double GetAiCostTotal()
    {
        // Sums estimated_cost_cny over all usage rows, and returns 0 when there are none.
        lock (_lock) { using var conn = Open(); using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(SUM(estimated_cost_cny), 0) FROM ai_usage;";
            return Convert.ToDouble(cmd.ExecuteScalar()); }
    }

    /// <summary>发放赠送积分（账本+钱包，保证幂等）。返回发放后余额。</summary>
    public int GrantCredits(string subjectType, string subjectId, int credits, string reason, string referenceId, string now)
    {
        // Adds credits with a ledger row and a wallet update in one transaction, using the
        // caller's now string for both timestamps. A reference already in the ledger returns that
        // row's balance_after unchanged. Example: balance 20 plus a grant of 30 returns 50.
        lock (_lock) {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            // 幂等：已存在相同 reference 则直接返回
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT balance_after FROM credit_ledger WHERE billing_subject_type = $t AND billing_subject_id = $i AND reference_id = $r;";
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId); cmd.Parameters.AddWithValue("$r", referenceId);
                var exists = cmd.ExecuteScalar();
                // The read-only transaction is committed before the early return, and nothing is
                // written for a repeated reference.
                if (exists != null && exists is not DBNull) { var bl = Convert.ToInt32(exists); tx.Commit(); return bl; }
            }
            // 读取余额
            int balanceBefore;
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT balance FROM credit_wallet WHERE billing_subject_type = $t AND billing_subject_id = $i;";
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                var obj = cmd.ExecuteScalar();
                balanceBefore = obj == null || obj is DBNull ? 0 : Convert.ToInt32(obj);
            }
            // A missing wallet counts as 0. The ledger row is still written, but the UPDATE below
            // matches no row, so the returned balance exists only in the ledger.
            var balanceAfter = balanceBefore + credits;
            // 账本
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO credit_ledger (billing_subject_type, billing_subject_id, product_code, feature_code, delta, balance_before, balance_after, reason, reference_id, created_at, metadata_json)
VALUES ($t, $i, 'document_assistant', 'dev_grant', $d, $bb, $ba, $rs, $r, $now, '{""dev"":true}');";
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                cmd.Parameters.AddWithValue("$d", credits); cmd.Parameters.AddWithValue("$bb", balanceBefore);
                cmd.Parameters.AddWithValue("$ba", balanceAfter); cmd.Parameters.AddWithValue("$rs", reason); cmd.Parameters.AddWithValue("$r", referenceId);
                cmd.Parameters.AddWithValue("$now", now); cmd.ExecuteNonQuery();
            }
            // 更新钱包
            using (var cmd = conn.CreateCommand()) {
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE credit_wallet SET balance = $b, updated_at = $now WHERE billing_subject_type = $t AND billing_subject_id = $i;";
                cmd.Parameters.AddWithValue("$b", balanceAfter); cmd.Parameters.AddWithValue("$now", now);
                cmd.Parameters.AddWithValue("$t", subjectType); cmd.Parameters.AddWithValue("$i", subjectId);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return balanceAfter;
        }
    }
}
