/*
 * Classifies form fields as fact-bearing and checks candidate values against user text or stored
 * evidence. IsFactField decides from semantic-path keywords first, then from the archive key, then
 * from a label mapping and label keywords. The text and evidence checks compare strings after
 * NormalizeGrounding strips whitespace and listed punctuation and lowercases, and they reject
 * normalized values shorter than two characters. The yes/no check instead matches regex keyword
 * sets against the raw text.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Lanvetec.Core.AI;
using Lanvetec.Core.Configuration;
using Lanvetec.Core.Models;

namespace Lanvetec.Infrastructure.Services;

/// <summary>
/// Decides which form fields hold archive facts and checks values against confirmed evidence.
/// </summary>
public static class FactProvenanceGuard
{
    public static bool IsFactField(string? semanticPath, string? label, string? archiveKey)
    {
        var sem = (semanticPath ?? "").ToLowerInvariant();
        // A non-empty semantic path decides on its own; archive key and label are ignored even
        // when no keyword matches.
        if (sem.Length > 0)
        {
            // This is a plain substring test on the lowercased path, so short tokens such as
            // "name", "date", "org" or "work" also match paths like "username" or "organization".
            if (sem.Contains("school") || sem.Contains("院校") || sem.Contains("city") || sem.Contains("城市")
                || sem.Contains("address") || sem.Contains("地址") || sem.Contains("住址") || sem.Contains("籍贯")
                || sem.Contains("award") || sem.Contains("honor") || sem.Contains("荣誉") || sem.Contains("奖项")
                || sem.Contains("issuer") || sem.Contains("颁发") || sem.Contains("org") || sem.Contains("机构")
                || sem.Contains("单位") || sem.Contains("company") || sem.Contains("phone") || sem.Contains("mobile")
                || sem.Contains("手机") || sem.Contains("电话") || sem.Contains("email") || sem.Contains("邮箱")
                || sem.Contains("id_number") || sem.Contains("身份证") || sem.Contains("证件") || sem.Contains("date")
                || sem.Contains("时间") || sem.Contains("education") || sem.Contains("教育") || sem.Contains("major")
                || sem.Contains("专业") || sem.Contains("degree") || sem.Contains("学历") || sem.Contains("学位")
                || sem.Contains("work") || sem.Contains("工作") || sem.Contains("practice") || sem.Contains("name")
                || sem.Contains("姓名") || sem.Contains("birth") || sem.Contains("出生") || sem.Contains("gender")
                || sem.Contains("性别") || sem.Contains("ethnic") || sem.Contains("民族"))
                return true;
            return false;
        }
        // Any non-blank archive key marks the field as a fact field.
        if (!string.IsNullOrWhiteSpace(archiveKey)) return true;
        var mapped = AppConfig.TryMapLabel(label ?? "");
        // The first item of the mapped label must be one of the listed archive sections.
        if (mapped.HasValue)
            return mapped.Value.Item1 is "basic_info" or "internship" or "education" or "award" or
                "certificate" or "publication" or "project" or "student_work" or "organization";
        var n = AppConfig.Normalize(label ?? "");
        return n.Contains("学校") || n.Contains("院校") || n.Contains("城市") || n.Contains("单位") || n.Contains("机构")
            || n.Contains("电话") || n.Contains("手机") || n.Contains("邮箱") || n.Contains("日期") || n.Contains("时间")
            || n.Contains("奖项") || n.Contains("荣誉") || n.Contains("身份证") || n.Contains("证件") || n.Contains("住址")
            || n.Contains("地址") || n.Contains("专业") || n.Contains("学历") || n.Contains("学位") || n.Contains("工作")
            || n.Contains("实习") || n.Contains("实践");
    }

    public static bool IsGroundedInText(string value, string userText)
    {
        var v = NormalizeGrounding(value);
        var t = NormalizeGrounding(userText);
        // Ordinal containment after normalization, e.g. "Tsinghua-University" is grounded in "i
        // studied at tsinghua university", because both normalize to text containing
        // "tsinghuauniversity".
        return v.Length >= 2 && t.Contains(v, StringComparison.Ordinal);
    }

    /// <summary>
    /// Accepts 是 only when the user text states consent without refusal, and 否 when it states
    /// a refusal or no consent. Other values are rejected.
    /// </summary>
    public static bool IsGroundedYesNoChoice(string? value, string userText)
    {
        var v = (value ?? "").Trim();
        if (v != "是" && v != "否") return false;
        // Refusal phrases contain acceptance words, so text such as "不接受" matches both patterns;
        // refuse therefore overrides accept for 是, and 否 is accepted.
        var refuse = Regex.IsMatch(userText, "不接受|不愿意|不服从|不参加|拒绝|没有|无");
        var accept = Regex.IsMatch(userText, "接受|愿意|服从|可以|同意|参加|确认");
        if (v == "是") return accept && !refuse;
        // 否 is also accepted when the text has neither a refusal nor an acceptance keyword.
        return refuse || !accept;
    }

    public static bool MatchesConfirmedEvidence(
        string value,
        IEnumerable<FactSummary> facts,
        IEnumerable<ArchiveRecord> records,
        IEnumerable<UserIdentity> identity)
    {
        var v = NormalizeGrounding(value);
        if (v.Length < 2) return false;
        // Requires exact equality after normalization, not containment; facts, then record
        // attributes, then identity are checked, and the first hit returns true.
        foreach (var f in facts)
            if (NormalizeGrounding(f.Value) == v) return true;
        foreach (var rec in records)
            foreach (var val in rec.Attributes().Values)
                if (NormalizeGrounding(val) == v) return true;
        foreach (var id in identity)
            if (NormalizeGrounding(id.Value) == v) return true;
        return false;
    }

    /// <summary>Result of verifying an AI-returned value against real evidence.</summary>
    public readonly struct VerificationResult
    {
        public bool Accepted { init; get; }
        public string? EvidenceValue { init; get; }
        public List<long> RecordIds { init; get; }
        public List<long> SourceFileIds { init; get; }
    }

    /// <summary>
    /// Strict AI-answer gate: the value must appear in identity/archive/fact evidence (no hallucination).
    /// </summary>
    public static VerificationResult VerifyAiFactValue(
        string aiValue,
        IEnumerable<FactSummary> facts,
        IEnumerable<ArchiveRecord> records,
        IEnumerable<UserIdentity> identity)
    {
        var v = new VerificationResult { Accepted = false, RecordIds = new List<long>(), SourceFileIds = new List<long>() };
        if (string.IsNullOrWhiteSpace(aiValue)) return v;
        var n = NormalizeGrounding(aiValue);
        if (n.Length < 2) return v;

        // The order identity, records, facts decides which EvidenceValue is reported; only a
        // record match carries a record id, and SourceFileIds is empty in every result built here.
        foreach (var id in identity)
        {
            if (NormalizeGrounding(id.Value) == n)
                return new VerificationResult { Accepted = true, EvidenceValue = id.Value, RecordIds = new List<long>(), SourceFileIds = new List<long>() };
        }
        var ids = new List<long>();
        foreach (var rec in records)
        {
            foreach (var kv in rec.Attributes())
            {
                if (NormalizeGrounding(kv.Value) == n)
                {
                    // Only the first matching record's id is returned, even if later records hold
                    // the same value.
                    ids.Add(rec.RecordId);
                    return new VerificationResult { Accepted = true, EvidenceValue = kv.Value, RecordIds = ids, SourceFileIds = new List<long>() };
                }
            }
        }
        foreach (var f in facts)
        {
            if (NormalizeGrounding(f.Value) == n)
                return new VerificationResult { Accepted = true, EvidenceValue = f.Value, RecordIds = new List<long>(), SourceFileIds = new List<long>() };
        }
        return v;
    }

    public static string NormalizeGrounding(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (char.IsWhiteSpace(c)) continue;
            // Characters in this set, in both ASCII and full-width forms, are dropped and
            // everything else is lowercased, e.g. "Email: A_B" becomes "emailab".
            if ("：:，,。.、()（）-—_~·“”\"'‘’".IndexOf(c) >= 0) continue;
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }
}
