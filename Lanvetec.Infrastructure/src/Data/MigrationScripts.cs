/*
 * Holds the schema history as an ordered list of SQL batches labelled v7 through v14, each entry
 * one script that may hold several statements. Order carries meaning: later entries alter or
 * rewrite tables created by earlier ones, such as v13 adding columns to profile_assets from v11
 * and v14 deleting its duplicate rows. A new change therefore goes at the end rather than into an
 * existing entry. The first entry creates the file, analysis, fact, evidence, task, queue, AI
 * usage and device tables, and v13 adds the credit wallet, ledger and pricing tables used by the
 * billing code.
 */
using System.Collections.Generic;

namespace Lanvetec.Infrastructure.Data;

/// <summary>
/// 按版本号顺序的迁移脚本清单：只能向前迁移，每个脚本对应一个递增的 schema 版本。
/// </summary>
public static class MigrationScripts
{
    /// <summary>
    /// In credit_wallet the two-column key allows one wallet per billing subject, and
    /// credit_ledger's UNIQUE over subject and reference_id makes the database reject a second row
    /// with the same reference for that subject. The credit_pricing defaults (minimum 1, multiplier
    /// 2.0, ceil) match the seeded dev prices. The v14 cleanup keeps, per lower(path), the row
    /// ranked first by confirmed, is_primary, confirmed_at and asset_id, all descending, so paths
    /// differing only in case merge. It then clears is_primary on all but the single best-ranked
    /// primary row.
    /// </summary>
    public static readonly List<string> Scripts = new()
    {
        // v7：v0.6 文件治理基础
        """
        CREATE TABLE files (
            file_id INTEGER PRIMARY KEY AUTOINCREMENT,
            relative_path TEXT NOT NULL UNIQUE,
            filename TEXT NOT NULL,
            extension TEXT,
            size INTEGER NOT NULL DEFAULT 0,
            modified_at TEXT,
            sha256 TEXT,
            discovered_at TEXT NOT NULL,
            last_seen_at TEXT NOT NULL,
            mime_type TEXT,
            page_count INTEGER,
            status TEXT NOT NULL DEFAULT 'DISCOVERED',
            duplicate_of INTEGER,
            deleted INTEGER NOT NULL DEFAULT 0,
            source_device_id TEXT
        );
        CREATE INDEX idx_files_status ON files(status);
        CREATE INDEX idx_files_sha ON files(sha256);
        CREATE INDEX idx_files_ext ON files(extension);

        CREATE TABLE document_analysis (
            analysis_id INTEGER PRIMARY KEY AUTOINCREMENT,
            file_id INTEGER NOT NULL REFERENCES files(file_id),
            analysis_version TEXT,
            document_type TEXT,
            summary TEXT,
            analyzed_at TEXT,
            model TEXT,
            confidence REAL,
            status TEXT NOT NULL DEFAULT 'OK'
        );
        CREATE INDEX idx_analysis_file ON document_analysis(file_id);

        CREATE TABLE facts (
            fact_id INTEGER PRIMARY KEY AUTOINCREMENT,
            category TEXT NOT NULL,
            key TEXT NOT NULL,
            value TEXT NOT NULL,
            normalized_value TEXT,
            start_date TEXT,
            end_date TEXT,
            confidence REAL NOT NULL DEFAULT 0.5,
            verification_status TEXT NOT NULL DEFAULT 'candidate',
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        CREATE INDEX idx_facts_status ON facts(verification_status);
        CREATE INDEX idx_facts_cat_key ON facts(category, key);

        CREATE TABLE evidence (
            evidence_id INTEGER PRIMARY KEY AUTOINCREMENT,
            fact_id INTEGER NOT NULL REFERENCES facts(fact_id),
            file_id INTEGER NOT NULL REFERENCES files(file_id),
            file_name TEXT,
            page INTEGER,
            sheet TEXT,
            cell TEXT,
            evidence_text TEXT,
            confidence REAL NOT NULL DEFAULT 0.5
        );
        CREATE INDEX idx_evidence_fact ON evidence(fact_id);
        CREATE INDEX idx_evidence_file ON evidence(file_id);

        CREATE TABLE tasks (
            task_id TEXT PRIMARY KEY,
            task_type TEXT NOT NULL,
            status TEXT NOT NULL DEFAULT 'RUNNING',
            title TEXT,
            params_json TEXT,
            result_json TEXT,
            error_message TEXT,
            created_at TEXT NOT NULL,
            finished_at TEXT
        );
        CREATE INDEX idx_tasks_created ON tasks(created_at);

        CREATE TABLE analysis_queue (
            queue_id INTEGER PRIMARY KEY AUTOINCREMENT,
            file_id INTEGER NOT NULL REFERENCES files(file_id),
            status TEXT NOT NULL DEFAULT 'PENDING',
            priority INTEGER NOT NULL DEFAULT 0,
            enqueued_at TEXT NOT NULL,
            started_at TEXT,
            finished_at TEXT,
            attempt_count INTEGER NOT NULL DEFAULT 0,
            last_error TEXT
        );

        CREATE TABLE ai_usage (
            usage_id INTEGER PRIMARY KEY AUTOINCREMENT,
            task_id TEXT,
            provider TEXT NOT NULL,
            model TEXT NOT NULL,
            operation TEXT NOT NULL,
            input_tokens INTEGER NOT NULL DEFAULT 0,
            output_tokens INTEGER NOT NULL DEFAULT 0,
            cached_tokens INTEGER NOT NULL DEFAULT 0,
            latency_ms INTEGER NOT NULL DEFAULT 0,
            runtime_seconds REAL NOT NULL DEFAULT 0,
            estimated_cost_cny REAL NOT NULL DEFAULT 0,
            success INTEGER NOT NULL DEFAULT 1,
            created_at TEXT NOT NULL
        );
        CREATE INDEX idx_usage_created ON ai_usage(created_at);

        CREATE TABLE device (
            device_id TEXT PRIMARY KEY,
            device_name TEXT,
            device_type TEXT,
            profile_version TEXT
        );
        """,
        // v8：v0.7 记录
        """
        CREATE TABLE app_meta (
            key TEXT PRIMARY KEY,
            value TEXT NOT NULL
        );
        """,
        // v9：v0.8 档案记录 + 字段证据 + 冲突 + 身份锚点
        """
        CREATE TABLE archive_records (
            record_id INTEGER PRIMARY KEY AUTOINCREMENT,
            record_type TEXT NOT NULL DEFAULT 'other',
            title TEXT NOT NULL,
            summary TEXT,
            start_date TEXT,
            end_date TEXT,
            status TEXT NOT NULL DEFAULT 'candidate',
            confidence REAL NOT NULL DEFAULT 0.5,
            subject_is_user INTEGER NOT NULL DEFAULT 1,
            signature TEXT NOT NULL DEFAULT '',
            attributes_json TEXT NOT NULL DEFAULT '{}',
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        CREATE INDEX idx_records_status ON archive_records(status);
        CREATE INDEX idx_records_type ON archive_records(record_type);
        CREATE INDEX idx_records_signature ON archive_records(signature);

        CREATE TABLE record_evidence (
            evidence_id INTEGER PRIMARY KEY AUTOINCREMENT,
            record_id INTEGER NOT NULL REFERENCES archive_records(record_id),
            file_id INTEGER NOT NULL REFERENCES files(file_id),
            file_name TEXT,
            field TEXT,
            page INTEGER,
            sheet TEXT,
            cell TEXT,
            evidence_text TEXT,
            confidence REAL NOT NULL DEFAULT 0.5,
            source_missing INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX idx_revidence_record ON record_evidence(record_id);
        CREATE INDEX idx_revidence_file ON record_evidence(file_id);

        CREATE TABLE record_conflicts (
            conflict_id INTEGER PRIMARY KEY AUTOINCREMENT,
            record_id INTEGER NOT NULL REFERENCES archive_records(record_id),
            field TEXT NOT NULL,
            option_a_text TEXT NOT NULL DEFAULT '',
            option_b_text TEXT NOT NULL DEFAULT '',
            option_a_file_id INTEGER,
            option_b_file_id INTEGER,
            option_a_file TEXT NOT NULL DEFAULT '',
            option_b_file TEXT NOT NULL DEFAULT '',
            resolution TEXT NOT NULL DEFAULT 'pending',
            manual_value TEXT,
            created_at TEXT NOT NULL,
            resolved_at TEXT
        );
        CREATE INDEX idx_rconflicts_record ON record_conflicts(record_id);
        CREATE INDEX idx_rconflicts_open ON record_conflicts(resolution);

        CREATE TABLE user_identity (
            key TEXT PRIMARY KEY,
            value TEXT NOT NULL,
            verification_status TEXT NOT NULL DEFAULT 'candidate',
            confidence REAL NOT NULL DEFAULT 0.5,
            source_file_id INTEGER,
            source_file_name TEXT,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        """,
        // v10：v0.8.7 当前状态（纠正旧内容：新观察 ≠ 用户已确认）
        """
        CREATE TABLE current_state (
            key TEXT PRIMARY KEY,
            value TEXT NOT NULL,
            observed_at TEXT NOT NULL,
            confirmed_at TEXT,
            source TEXT
        );
        """,
        // v11：v0.8.14 个人档案照片资产
        """
        CREATE TABLE profile_assets (
            asset_id INTEGER PRIMARY KEY AUTOINCREMENT,
            asset_type TEXT NOT NULL DEFAULT 'profile_photo',
            path TEXT NOT NULL,
            sha256 TEXT NOT NULL,
            width INTEGER NOT NULL DEFAULT 0,
            height INTEGER NOT NULL DEFAULT 0,
            confirmed INTEGER NOT NULL DEFAULT 0,
            is_primary INTEGER NOT NULL DEFAULT 0,
            confirmed_at TEXT,
            created_at TEXT NOT NULL,
            source_note TEXT NOT NULL DEFAULT ''
        );
        CREATE INDEX idx_assets_type ON profile_assets(asset_type);
        CREATE INDEX idx_assets_primary ON profile_assets(is_primary);
        """,
        // v12：v0.9 本地文件认知层
        """
        CREATE TABLE file_intelligence (
            intelligence_id INTEGER PRIMARY KEY AUTOINCREMENT,
            file_id INTEGER NOT NULL UNIQUE REFERENCES files(file_id),
            sha256 TEXT NOT NULL DEFAULT '',
            content_kind TEXT NOT NULL DEFAULT 'unknown',
            document_kind TEXT,
            mime_type TEXT,
            short_summary TEXT,
            detailed_summary TEXT,
            keywords_json TEXT NOT NULL DEFAULT '[]',
            entities_json TEXT NOT NULL DEFAULT '[]',
            search_terms_json TEXT NOT NULL DEFAULT '[]',
            contains_text INTEGER,
            contains_images INTEGER,
            contains_people INTEGER,
            people_count INTEGER NOT NULL DEFAULT 0,
            visual_primary_subject TEXT,
            photo_candidate_type TEXT,
            document_category TEXT,
            possible_user_information_json TEXT NOT NULL DEFAULT '[]',
            processing_status TEXT NOT NULL DEFAULT 'DISCOVERED',
            processing_error TEXT,
            analysis_model TEXT,
            analysis_version TEXT,
            analyzed_at TEXT,
            page_total INTEGER NOT NULL DEFAULT 0,
            page_processed INTEGER NOT NULL DEFAULT 0,
            chunks_total INTEGER NOT NULL DEFAULT 0,
            chunks_processed INTEGER NOT NULL DEFAULT 0,
            is_portrait INTEGER,
            photo_library_eligibility INTEGER,
            is_card_like INTEGER NOT NULL DEFAULT 0,
            important_text_summary TEXT,
            search_text TEXT NOT NULL DEFAULT ''
        );
        CREATE INDEX idx_fi_status ON file_intelligence(processing_status);
        CREATE INDEX idx_fi_file ON file_intelligence(file_id);
        CREATE INDEX idx_fi_kind ON file_intelligence(document_kind);
        """,
        // v13：v0.9.5 credit wallet
        """
        CREATE TABLE credit_wallet (
            billing_subject_type TEXT NOT NULL,
            billing_subject_id TEXT NOT NULL,
            balance INTEGER NOT NULL DEFAULT 0,
            reserved_balance INTEGER NOT NULL DEFAULT 0,
            created_at TEXT NOT NULL,
            updated_at TEXT NOT NULL,
            PRIMARY KEY (billing_subject_type, billing_subject_id)
        );

        CREATE TABLE credit_ledger (
            ledger_id INTEGER PRIMARY KEY AUTOINCREMENT,
            billing_subject_type TEXT NOT NULL,
            billing_subject_id TEXT NOT NULL,
            product_code TEXT NOT NULL DEFAULT 'document_assistant',
            feature_code TEXT NOT NULL,
            delta INTEGER NOT NULL,
            balance_before INTEGER NOT NULL,
            balance_after INTEGER NOT NULL,
            reason TEXT NOT NULL DEFAULT '',
            reference_id TEXT NOT NULL,
            task_id TEXT,
            actual_ai_cost_cny REAL,
            metadata_json TEXT NOT NULL DEFAULT '{}',
            created_at TEXT NOT NULL,
            UNIQUE (billing_subject_type, billing_subject_id, reference_id)
        );
        CREATE INDEX idx_ledger_subject ON credit_ledger(billing_subject_type, billing_subject_id);
        CREATE INDEX idx_ledger_created ON credit_ledger(created_at);

        CREATE TABLE credit_pricing (
            feature_code TEXT PRIMARY KEY,
            pricing_strategy TEXT NOT NULL DEFAULT 'dev_cost_based',
            minimum_credits INTEGER NOT NULL DEFAULT 1,
            cost_multiplier REAL NOT NULL DEFAULT 2.0,
            rounding_rule TEXT NOT NULL DEFAULT 'ceil',
            enabled INTEGER NOT NULL DEFAULT 1,
            updated_at TEXT NOT NULL
        );

        -- profile_assets 升级：照片语义（视觉理解结果 + 来源文件）
        ALTER TABLE profile_assets ADD COLUMN photo_kind TEXT NOT NULL DEFAULT '';
        ALTER TABLE profile_assets ADD COLUMN source_file_id INTEGER;
        """,
        // v14：照片资产去重。同一规范化路径（lower(path)）只保留「确认 + 最新」的一条，
        // 并且全库只保留一张主照片。
        """
        DELETE FROM profile_assets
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
        );
        """,
    };
}
