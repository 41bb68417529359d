/*
 * Turns detected form regions into FillItem entries using local rules, both visual regions cut
 * from page images and regions from a DOCX field inventory. Visual regions go through
 * ClassifyVisualRegionLocally: FieldClassifier builds a base item, the status is mapped, then
 * ApplyVisualInputKind settles the input kind and fixed options. DOCX regions go through
 * ClassifyDocxRegionLocally, which dispatches on region type to fixed results, the free-text
 * builder, choice handling with intent prefill, or the classifier as a fallback. Other helpers
 * build a section manifest and a coverage report from the inventory, record each region's final
 * result, crop the profile photo, encode bitmaps as JPEG, and merge items into a plan.
 */
using System.Text;
using Lanvetec.Core.AI;
using Lanvetec.Core.Models;
using Lanvetec.Core.Services;
using Lanvetec.Infrastructure.Data;
using Lanvetec.Infrastructure.Forms;

namespace Lanvetec.Infrastructure.Services;

public sealed partial class ArchiveService : IArchiveService
{
    /// <summary>
    /// Precedence is AI options first, then the region's own options, then the region field type.
    /// The kind from ParseInputKind is the starting value that later steps may override, and only
    /// the field-type path reaches the catalog fallback at the end.
    /// </summary>
    private static void ApplyVisualInputKind(FillItem item, string label, VisualFormRegion region, string? aiKind, List<string>? aiOptions)
    {
        // 补充视觉能力: AI 对图像区域给出的类型与选项优先；未给出时沿用区域分类器结果。
        item.InputKind = Lanvetec.Core.Configuration.AppConfig.ParseInputKind(aiKind, aiOptions);
        // Lists of one entry or more than eight are ignored here. Distinct runs before storing, so
        // ["A","A"] passes the count check but is stored as ["A"].
        if (aiOptions is { Count: >= 2 and <= 8 })
        {
            item.FixedOptions = aiOptions.Distinct().Take(8).ToList();
            // Only a plain Text kind is promoted; a kind that ParseInputKind already chose from
            // the AI answer is kept.
            if (item.InputKind == FieldInputKind.Text)
            {
                item.InputKind = FieldInputKind.SingleChoice;
            }
            // Returning here skips both the region checks and the catalog fallback, so AI options
            // are never overwritten.
            return;
        }
        // Region options are used only when the AI gave no usable list; a YesNo region forces the
        // YesNo kind even over a non-Text kind.
        if (region.Options.Count is >= 2 and <= 8)
        {
            item.FixedOptions = region.Options.Distinct().Take(8).ToList();
            if (region.FieldType == VisualFieldType.YesNo)
            {
                item.InputKind = FieldInputKind.YesNo;
            }
            else if (item.InputKind == FieldInputKind.Text)
            {
                item.InputKind = FieldInputKind.SingleChoice;
            }
            return;
        }
        // Reached only when neither option list qualifies; field types not listed leave the kind
        // as it was.
        switch (region.FieldType)
        {
            case VisualFieldType.YesNo:
                item.FixedOptions = ["是", "否"];
                item.InputKind = FieldInputKind.YesNo;
                break;
            case VisualFieldType.FreeText:
                item.InputKind = FieldInputKind.LongText;
                break;
            case VisualFieldType.SingleChoice:
            case VisualFieldType.MultiChoice:
            case VisualFieldType.NumberedChoice:
            case VisualFieldType.PriorityChoice:
                // The four choice types all collapse to SingleChoice, and only when nothing more
                // specific has been set.
                if (item.InputKind == FieldInputKind.Text) item.InputKind = FieldInputKind.SingleChoice;
                break;
            case VisualFieldType.Date:
                item.InputKind = FieldInputKind.Date;
                break;
            case VisualFieldType.Number:
                item.InputKind = FieldInputKind.Number;
                break;
            case VisualFieldType.Checkbox:
                item.InputKind = FieldInputKind.Checkbox;
                break;
            case VisualFieldType.Signature:
                item.InputKind = FieldInputKind.SignatureHandwriting;
                break;
            case VisualFieldType.Stamp:
                item.InputKind = FieldInputKind.Stamp;
                break;
            case VisualFieldType.ForbiddenArea:
                item.InputKind = FieldInputKind.ReadOnlyNotice;
                break;
        }

        // Catalog options can still be attached by label, but only on this path, because both
        // option branches return first.
        ApplyFixedOptionCatalogFallback(item, label);
    }

    /// <summary>按本地规则把一个视觉区域按标签/类型分类为 FillItem;AI 失败时标记为未理解。</summary>
    private FillItem ClassifyVisualRegionLocally(VisualFormRegion region, List<FactSummary> confirmed, List<FactSummary> allFacts, bool aiFailed)
    {
        // An empty label becomes the region id, e.g. RegionId 3 gives "区域3".
        var label = region.Label.Length > 0 ? region.Label : $"区域{region.RegionId}";
        // 签名区保持人工签署状态，绝不由系统伪造；禁止书写/系统填写区同样不处理。
        if (region.FieldType is VisualFieldType.Signature or VisualFieldType.Stamp)
        {
            // Stamp regions share this result, so they also get the SignatureHandwriting kind and
            // are never filled.
            return new FillItem
            {
                Label = label,
                Location = $"V:{region.PageIndex}:{region.RegionId}",
                VisualPageIndex = region.PageIndex,
                VisualRegion = region,
                RegionId = region.RegionId,
                InputKind = FieldInputKind.SignatureHandwriting,
                Status = FieldStatus.OriginalPreserved,
                Owner = FieldOwner.Person,
                Source = FillSource.Preserved,
                SourceNote = "需本人手写/签名,已保留位置"
            };
        }
        // Forbidden areas return before the classifier runs, so no fact can ever be matched into
        // them.
        if (region.FieldType == VisualFieldType.ForbiddenArea)
        {
            return new FillItem
            {
                Label = label,
                Location = $"V:{region.PageIndex}:{region.RegionId}",
                VisualPageIndex = region.PageIndex,
                VisualRegion = region,
                RegionId = region.RegionId,
                InputKind = FieldInputKind.ReadOnlyNotice,
                Status = FieldStatus.NotForPerson,
                Owner = FieldOwner.Organization,
                Source = FillSource.Preserved,
                SourceNote = "该栏目由他人/组织填写,已保留空白"
            };
        }

        // The "V:page:region" location matches the one used by the early returns; together with
        // the label it forms the duplicate key in MergeItems.
        var item = FieldClassifier.BuildItem(new FormField { Label = label, Location = $"V:{region.PageIndex}:{region.RegionId}" }, confirmed, allFacts);
        FillItemStatusMapper.ApplyLocal(item);
        // Visual references are attached after status mapping and before ApplyVisualInputKind,
        // which reads the region passed in, not these fields.
        item.VisualPageIndex = region.PageIndex;
        item.VisualRegion = region;
        item.RegionId = region.RegionId;
        // With no AI kind or options, only the region's options or its field type can decide the
        // kind here.
        ApplyVisualInputKind(item, label, region, aiKind: null, aiOptions: null);

        // 自由作答区域且仍需用户填写时,标记为可由 AI 起草。
        if (region.FieldType == VisualFieldType.FreeText
            && item.Status == FieldStatus.NeedsUserInput)
        {
            // A free-text region that already matched a fact is left non-draftable; only one still
            // needing input is offered for drafting.
            item.IsDraftable = true;
        }

        // The AI-failure mark is applied last so it acts on the fully built item.
        if (aiFailed) MarkAiNotUnderstood(item);
        return item;
    }

    /// <summary>
    /// Returns the Base64 text and the raw JPEG byte count, not the length of the Base64 string.
    /// First throws if no JPEG encoder is registered.
    /// </summary>
    private static (string Base64, int Bytes) EncodeJpegForVision(System.Drawing.Bitmap bmp)
    {
        using var ms = new MemoryStream();
        var jpegCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        using var ep = new System.Drawing.Imaging.EncoderParameters(1);
        // Quality 88 on the 0–100 JPEG scale.
        ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L);
        bmp.Save(ms, jpegCodec, ep);
        var bytes = ms.ToArray();
        return (Convert.ToBase64String(bytes), bytes.Length);
    }

    /// <summary>把确定性扫描出的 DOCX 区域清单转换成界面用的分节目录(按表格分组)。</summary>
    private static FormCoverageManifest BuildDocxManifestFromInventory(DocxFieldInventory inventory)
    {
        // Produces one section per distinct table index in ascending order (S1, S2, …). Paragraph
        // regions, those with a negative TableIndex, get one extra section at the end.
        var manifest = new FormCoverageManifest { DocTitle = inventory.DocTitle, DocInstructions = inventory.DocInstructions };
        var tableIndexes = inventory.Regions.Where(r => r.TableIndex >= 0).Select(r => r.TableIndex).Distinct().OrderBy(x => x).ToList();
        int n = 0;
        foreach (var ti in tableIndexes)
        {
            n++;
            // Rows are shifted to 1-based; the list is never empty because ti came from these same
            // regions.
            var rows = inventory.Regions.Where(r => r.TableIndex == ti).Select(r => r.Row + 1).Distinct().OrderBy(x => x).ToList();
            // Table index 0 with rows 2 and 5 gives the title "表格1(第3-6行)" and Range "TBL:0", so
            // the title is 1-based while Range keeps the 0-based index.
            manifest.Sections.Add(new FormSection
            {
                SectionId = $"S{n}",
                Title = $"表格{ti + 1}(第{rows.First()}-{rows.Last()}行)",
                SheetName = "docx",
                Range = $"TBL:{ti}",
                Kind = "normal",
                Owner = "user",
                Processed = false
            });
        }
        if (inventory.Regions.Any(r => r.TableIndex < 0))
        {
            n++;
            manifest.Sections.Add(new FormSection
            {
                SectionId = $"S{n}", Title = "正文段落", SheetName = "docx", Range = "P", Kind = "normal", Owner = "user", Processed = false
            });
        }
        return manifest;
    }

    /// <summary>记录某个区域的最终处理结果(用于覆盖自检)。</summary>
    private static void MarkRegionClassified(DocxFieldRegion region, FillItem item)
    {
        // Understood is false only for UnknownContext, so an unrecognized region still counts as
        // classified and processed.
        region.Classified = true;
        region.Processed = true;
        region.FinalStatus = item.Status;
        region.FinalLabel = item.Label;
        region.Understood = item.Status != FieldStatus.UnknownContext;
    }

    /// <summary>生成结构化校验报告(纯数据,可序列化)。</summary>
    private static StructuralCoverageReport BuildStructuralReport(DocxFieldInventory inventory)
    {
        // Region counts and the pass flag are copied from the inventory, not recomputed from
        // Regions.
        var report = new StructuralCoverageReport
        {
            DetectedRegions = inventory.DetectedCount,
            ClassifiedRegions = inventory.ClassifiedCount,
            CoveragePass = inventory.FullCoverage
        };
        foreach (var bad in inventory.UnclassifiedRegions)
            report.UnclassifiedDescriptions.Add($"{bad.FieldId} {bad.DocumentPosition}({bad.ContextText})");
        // Counts every region by type, whether or not it was classified.
        foreach (var grp in inventory.Regions.GroupBy(r => r.RegionType.ToString()))
            report.ByRegionType[grp.Key] = grp.Count();
        // Only classified regions are counted, using the FinalStatus written by
        // MarkRegionClassified.
        foreach (var grp in inventory.Regions.Where(r => r.Classified).GroupBy(r => r.FinalStatus.ToString()))
            report.ByStatus[grp.Key] = grp.Count();
        return report;
    }
    /// <summary>为自由文本区域构造一个可由 AI 起草的 FillItem。</summary>
    private static FillItem BuildFreeTextItem(DocxFieldRegion region, List<FactSummary> confirmed)
    {
        // Falls back to the raw label without trimming, unlike ClassifyDocxRegionLocally.
        var label = region.LabelText.Length > 0 ? region.LabelText : region.RawLabelText;
        return new FillItem
        {
            Label = label,
            Location = region.WritableTarget,
            FieldType = FieldType.Text,
            RegionType = region.RegionType,
            RegionContext = region.ContextText,
            MaxLengthHint = EstimateMaxChars(region),
            Status = FieldStatus.NeedsDraft,
            Owner = FieldOwner.User,
            Source = FillSource.Missing,
            NeedsUserInput = true,
            IsDraftable = true,
            Suggestion = "AI 会根据你的档案起草一段内容(可修改);也可直接输入。"
        };
    }

    /// <summary>个人照片区按模板照片框的宽高比从主照片生成裁切临时图。</summary>
    private async Task<FillItem> BuildPhotoItemAsync(DocxFieldRegion region)
    {
        // The photo comes from the primary "profile_photo" asset; a missing record or a missing
        // file on disk both lead to the same prompt.
        var label = region.LabelText.Length > 0 ? region.LabelText : "个人照片";
        var item = new FillItem { Label = label, Location = region.WritableTarget, RegionType = region.RegionType, RegionContext = region.ContextText };
        var asset = _db.GetPrimaryProfileAsset("profile_photo");
        if (asset == null || !File.Exists(asset.Path))
        {
            item.Status = FieldStatus.NeedsUserInput;
            item.Source = FillSource.Guess;
            item.NeedsUserInput = true;
            item.Suggestion = "请在「我的档案 → 我的照片」设置主照片,这里会自动填上。";
            return item;
        }
        // 框的尺寸在 DOCX 中以 EMU(1mm=36000EMU)给出,作为照片框比例。
        var ratio = 0d;
        // A zero or negative size on either side leaves the ratio at 0 and PhotoAspectRatio null,
        // but the cropper still receives 0. For example, 914400 by 1219200 EMU gives 0.75.
        if (region.TargetWidthEmu > 0 && region.TargetHeightEmu > 0)
            ratio = (double)region.TargetWidthEmu / region.TargetHeightEmu;
        item.PhotoAspectRatio = ratio > 0 ? ratio : null;
        // A new GUID per call keeps concurrent crops from overwriting each other's temp files.
        var temp = Path.Combine(Path.GetTempPath(), $"lanvetec-photo-{Guid.NewGuid():N}.jpg");
        var result = await PhotoCropper.CropAsync(new PhotoCropRequest
        {
            SourcePath = asset.Path,
            TargetAspectRatio = ratio,
            OutputPath = temp,
            MinOutputPixels = 600
        });
        // On failure no temp path is set, and the cropper's error text goes into the suggestion.
        if (!result.Success)
        {
            item.Status = FieldStatus.NeedsUserInput;
            item.Source = FillSource.Guess;
            item.NeedsUserInput = true;
            item.Suggestion = $"照片裁剪失败({result.Error}),请检查主照片。";
            return item;
        }
        // Only a successful crop yields a Confirmed item sourced from the profile.
        item.PhotoTempPath = temp;
        item.PhotoSourcePath = asset.Path;
        item.Value = "(主照片)";
        item.Status = FieldStatus.Confirmed;
        item.Source = FillSource.Profile;
        item.SourceNote = result.UsedFaceDetection ? "主照片(已按照片框裁剪,人脸居中)" : "主照片(已按照片框裁剪)";
        return item;
    }

    /// <summary>FreeText 自由回答题的允许长度上限参考(按文字框的物理大小粗估)。</summary>
    private static int? EstimateMaxChars(DocxFieldRegion region)
    {
        // Returns null when the width is unknown, so no limit hint is given.
        if (region.TargetWidthEmu <= 0) return null;
        const double twipsPerRow = 340d;
        const double twipsPerCol = 240d;
        // 635 EMU make one twip (914400 EMU and 1440 twips per inch).
        var widthTwips = region.TargetWidthEmu / 635d;
        var heightTwips = region.TargetHeightEmu / 635d;
        // A width of 3048000 EMU is 4800 twips, giving 20 columns; a height of 1270000 EMU is 2000
        // twips, giving 5 rows (5.88 floored), so the estimate is 100 characters.
        int cols = Math.Max(6, (int)(widthTwips / twipsPerCol));
        // Floors are 6 columns and 3 rows, and a missing height counts as 6 rows.
        int rows = heightTwips > 0 ? Math.Max(3, (int)(heightTwips / twipsPerRow)) : 6;
        return cols * rows;
    }

    /// <summary>策略说明:
    /// - 签名区需本人手写,保留空签名位;
    /// - 「其他人/组织填写」的栏目一律标记为不由本人填写,保留空白;
    /// - 选项型区域把全部选项展示出来供选择,taskIntent 中字面出现的选项直接预填;
    /// 未识别(UnknownDocx)区域必须让用户确认,不允许当成普通自由文字悄悄填掉。</summary>
    private static FillItem ClassifyDocxRegionLocally(DocxFieldRegion region, List<FactSummary> confirmed, List<FactSummary> allFacts, string? taskIntent)
    {
        // The raw label is trimmed here, so whitespace-only text becomes empty and triggers the
        // per-case default labels.
        var label = region.LabelText.Length > 0 ? region.LabelText : region.RawLabelText.Trim();
        switch (region.RegionType)
        {
            case DocxRegionType.Signature:
                return new FillItem
                {
                    // 签字区不会写入值,保留空签名位。
                    Label = label.Length > 0 ? label : "签名处", Location = region.WritableTarget, RegionType = region.RegionType,
                    Status = FieldStatus.OriginalPreserved, Owner = FieldOwner.Person, Source = FillSource.Preserved,
                    SourceNote = "需本人手写/签名,已保留位置"
                };
            case DocxRegionType.OrganizationOpinion:
                return new FillItem
                {
                    Label = label.Length > 0 ? label : "由他人/组织填写", Location = region.WritableTarget, RegionType = region.RegionType,
                    Status = FieldStatus.NotForPerson, Owner = FieldOwner.Organization, Source = FillSource.Preserved,
                    SourceNote = "该栏目由他人/组织填写,已保留空白"
                };
            // Free-text areas are handled here, so they never reach the default branch below.
            case DocxRegionType.FreeTextArea:
                return BuildFreeTextItem(region, confirmed);
            case DocxRegionType.ChoiceSingle:
            case DocxRegionType.ChoiceMulti:
                var item = new FillItem
                {
                    Label = label.Length > 0 ? label : "选项", Location = region.WritableTarget, RegionType = region.RegionType,
                    Options = region.Options.ToList(), RegionContext = region.ContextText,
                    Source = FillSource.Guess, NeedsUserInput = true
                };
                // Input kind and options come from the DOCX region alone because no AI answer is
                // given.
                ApplyInputKindAndOptions(item, label, aiKind: null, aiOptions: null, docxRegion: region);
                // A yes/no choice returns before intent parsing, so it is never prefilled from the
                // task intent.
                if (item.InputKind == FieldInputKind.YesNo)
                {
                    item.Status = FieldStatus.NeedsUserInput;
                    item.Suggestion = "点击选择“是”或“否”。";
                    return item;
                }

                // 读心术:用户填表时说的目标里若直接出现了本表的选项(如「预填XX组织部...」),直接预填为已确认值。
                var intent = ParseChoiceIntent(taskIntent, region.Options);
                if (intent != null)
                {
                    item.UserValue = intent;
                    item.UserConfirmed = true;
                    item.Status = FieldStatus.ConfirmedByUser;
                    item.SourceNote = "根据你填表时的要求预填,请核实";
                }
                else
                {
                    item.Status = FieldStatus.NeedsUserInput;
                    // Group headers are left out and at most eight options are listed in the hint.
                    var optTexts = region.Options.Where(o => !o.IsGroupHeader).Select(o => o.Text).Take(8).ToList();
                    item.Suggestion = optTexts.Count > 0
                        ? "可选:" + string.Join("、", optTexts) + "。可在下方输入框直接说“我第一志愿组织部,第二志愿宣传部...”。"
                        : "可直接在下方输入框用一句话说明你的选择。";
                }
                return item;
            // The real photo is produced by BuildPhotoItemAsync; this result only waits for it.
            case DocxRegionType.Photo:
                // 个人照片需按照片框裁剪,这里只给出占位结果。
                return new FillItem { Label = label.Length > 0 ? label : "个人照片", Location = region.WritableTarget, RegionType = region.RegionType,
                    Status = FieldStatus.NeedsUserInput, Source = FillSource.Guess, NeedsUserInput = true,
                    Suggestion = "请在「我的档案 → 我的照片」设置主照片,这里会自动填上。"
                };
            // The context joins position and surrounding text, or is the position alone when there
            // is no context.
            case DocxRegionType.UnknownDocx:
                return new FillItem
                {
                    Label = "未识别的填写区域", Location = region.WritableTarget, RegionType = region.RegionType, RegionContext = string.IsNullOrEmpty(region.ContextText) ? region.DocumentPosition : $"{region.DocumentPosition};{region.ContextText}",
                    Status = FieldStatus.UnknownContext, Source = FillSource.Guess, NeedsUserInput = true,
                    Suggestion = "发现一个尚未识别的填写区域,请确认这是什么(可直接输入内容,或点“不是填写区”跳过)"
                };
            default:
                // 其余区域按标签用规则分类兜底。
                if (string.IsNullOrEmpty(label))
                {
                    return new FillItem
                    {
                        Label = "未识别的填写区域", Location = region.WritableTarget, RegionType = region.RegionType, RegionContext = region.DocumentPosition,
                        Status = FieldStatus.UnknownContext, Source = FillSource.Guess, NeedsUserInput = true,
                        Suggestion = "发现一个尚未识别的填写区域,请确认这是什么。"
                    };
                }
                // The untrimmed raw label is passed as the token alongside the trimmed label.
                var fallback = FieldClassifier.BuildItem(new FormField { Label = label, Location = region.WritableTarget, Token = region.RawLabelText }, confirmed, allFacts);
                FillItemStatusMapper.ApplyLocal(fallback);
                fallback.RegionType = region.RegionType;
                fallback.RegionContext = region.ContextText;
                fallback.MaxLengthHint = region.RegionType == DocxRegionType.FreeTextArea ? EstimateMaxChars(region) : null;
                ApplyFixedOptionCatalogFallback(fallback, label);
                return fallback;
        }
    }

    /// <summary>从 taskIntent 里解析出选择区域的预填选项。
    /// 只取 taskIntent 中字面包含的真实选项(按其在 taskIntent 中出现的顺序,最多 6 个),并加上志愿序号;
    /// 没有命中时返回 null。</summary>
    private static string? ParseChoiceIntent(string? taskIntent, List<DocxOptionItem> options)
    {
        // A blank intent or an empty option list returns null at once.
        if (string.IsNullOrWhiteSpace(taskIntent) || options.Count == 0) return null;
        // Empty option texts are dropped because Contains with an empty string always matches.
        var real = options.Where(o => !o.IsGroupHeader && o.Text.Length > 0).ToList();
        // 按选项顺序挑出 taskIntent 中字面出现的选项。
        var picked = new List<string>();
        foreach (var o in real)
        {
            // Matching is a case-sensitive ordinal substring test.
            if (!taskIntent.Contains(o.Text)) continue;
            // An option is skipped when an option already picked contains its text; after the loop a
            // pick contained in a longer pick is dropped too, and the rest are ranked by where they
            // appear in the intent. For example, with options "青年组织部" then "组织部" and an
            // intent naming both, only "青年组织部" is picked.
            if (!picked.Any(p => p.Contains(o.Text))) picked.Add(o.Text);
        }
        picked = picked
            .Where(s => !picked.Any(p => p != s && p.Contains(s)))
            .OrderBy(p => taskIntent.IndexOf(p, StringComparison.Ordinal))
            .ToList();
        if (picked.Count == 0) return null;
        var sb = new StringBuilder();
        // Ranks stop at six. For example, the intent "第一志愿宣传部,其次组织部" with options 组织部 and 宣传部
        // orders by position in the intent and yields "第一志愿宣传部;第二志愿组织部".
        for (int rank = 0; rank < picked.Count && rank < 6; rank++)
        {
            sb.Append(ChoiceRankCn(rank + 1));
            sb.Append(picked[rank]);
            sb.Append(';');
        }
        // Removes the trailing separator left by the loop.
        return sb.ToString().TrimEnd(';');
    }

    /// <summary>
    /// Ranks 1 to 3 use Chinese numerals; higher ranks use digits, e.g. 4 gives "第4志愿".
    /// </summary>
    private static string ChoiceRankCn(int rank) => rank switch { 1 => "第一志愿", 2 => "第二志愿", 3 => "第三志愿", _ => $"第{rank}志愿" };

    private static void MergeItems(FillPlan plan, List<FillItem> items, string sourceTag)
    {
        // The key is Location and Label joined by "|" and compared ordinally; a null part joins as
        // empty text.
        var existing = new HashSet<string?>(plan.Items.Select(i => i.Location + "|" + i.Label), StringComparer.Ordinal);
        foreach (var item in items)
        {
            var key = item.Location + "|" + item.Label;
            // Items already in the plan win. A duplicate key inside the incoming list is skipped
            // too, because each added key joins the set.
            if (!existing.Add(key)) continue;
            plan.Items.Add(item);
        }
    }
}
