using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>
/// Normalises every top-level table of a .docx in place for fixed-layout printing. Only direct
/// children of the body are processed; tables nested inside cells are left as they are.
/// </summary>
public static class ScannedLayoutNormalizer
{
    /// <summary>
    /// Twips kept free above the bottom of the body area so that scaled table rows end
    /// before the footer band.
    /// </summary>
    public static long BottomSlackTwips = 480;

    public static void Apply(string docxPath)
    {
        using var doc = WordprocessingDocument.Open(docxPath, true);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body is null)
        {
            return;
        }

        // A body-level sectPr is preferred. If there is none, the first one found anywhere, such
        // as inside a paragraph, supplies the page geometry.
        var section = body.Elements<SectionProperties>().FirstOrDefault()
                      ?? body.Descendants<SectionProperties>().FirstOrDefault();
        // These defaults are used when no section properties exist or a value is missing. The page
        // sizes must be positive, while the margins may be zero.
        long pageWidth = 11906;
        long pageHeight = 16838;
        long marginTop = 1440;
        long marginBottom = 1440;
        long marginLeft = 1440;
        long marginRight = 1440;
        if (section is not null)
        {
            var pageSize = section.GetFirstChild<PageSize>();
            if (pageSize?.Width?.Value is { } pw && pw > 0)
            {
                pageWidth = pw;
            }

            if (pageSize?.Height?.Value is { } ph && ph > 0)
            {
                pageHeight = ph;
            }

            var pageMargin = section.GetFirstChild<PageMargin>();
            if (pageMargin?.Top?.Value is { } mt && mt >= 0)
            {
                marginTop = mt;
            }

            if (pageMargin?.Bottom?.Value is { } mb && mb >= 0)
            {
                marginBottom = mb;
            }

            if (pageMargin?.Left?.Value is { } ml)
            {
                marginLeft = ml;
            }

            if (pageMargin?.Right?.Value is { } mr)
            {
                marginRight = mr;
            }
        }

        // Tables are fitted between the left and right margins, with the same 2000-twip floor as
        // the body height.
        var bodyWidth = Math.Max(2000, pageWidth - marginLeft - marginRight);

        var tables = body.Elements<Table>().ToList();
        foreach (var table in tables)
        {
            var tblPr = table.GetFirstChild<TableProperties>();
            if (tblPr is null)
            {
                tblPr = table.PrependChild(new TableProperties());
            }

            var layout = tblPr.GetFirstChild<TableLayout>();
            if (layout is null)
            {
                tblPr.TableLayout = new TableLayout { Type = TableLayoutValues.Fixed };
            }
            else
            {
                layout.Type = TableLayoutValues.Fixed;
            }

            // The width is the widest row sum of non-continuation cell widths. A result of 0 means
            // no cell declared a width; it is then replaced by the body width, and any wider
            // value is capped to the body width.
            var tablePhysicalWidth = ComputePhysicalTableWidth(table);
            if (tablePhysicalWidth <= 0 || tablePhysicalWidth > bodyWidth)
            {
                tablePhysicalWidth = Math.Min(bodyWidth, tablePhysicalWidth > 0 ? tablePhysicalWidth : bodyWidth);
            }

            tblPr.TableWidth = new TableWidth
            {
                Type = TableWidthUnitValues.Dxa,
                Width = tablePhysicalWidth.ToString()
            };

            tblPr.TableJustification = new TableJustification { Val = TableRowAlignmentValues.Center };
            // An indent would shift the table away from the centred position set just above, so it
            // is removed.
            tblPr.RemoveAllChildren<TableIndentation>();

            var grid = table.Elements<TableGrid>().FirstOrDefault();
            var gridWidths = grid?
                .Elements<GridColumn>()
                .Select(c => c.Width?.Value is { } w && long.TryParse(w, out var v) && v > 0 ? v : 0L)
                .ToList() ?? [];
            var rows = table.Elements<TableRow>().ToList();
            var maxColumnCountSeen = rows.Select(x => x.Elements<TableCell>().Sum(GridSpanOf)).DefaultIfEmpty(0).Max();
            // The grid is rebuilt from cell widths when it is empty, holds only zeros, or has a
            // different count from the widest row's grid-column count. Each cell counts its
            // gridSpan, and continuation cells still count toward that grid-column count.
            if (gridWidths.Count == 0 || gridWidths.All(x => x == 0) || gridWidths.Count != maxColumnCountSeen)
            {
                var columnWidthMap = new Dictionary<int, List<long>>();
                var colsUsed = 0;
                foreach (var row in rows)
                {
                    var cells = row.Elements<TableCell>().ToList();
                    var colCursor = 0;
                    for (var i = 0; i < cells.Count; i++)
                    {
                        var cell = cells[i];
                        // A hMerge with no val is treated as a continuation, the same as
                        // val="continue". Such a cell takes its grid-span column slots and
                        // contributes no width.
                        if (cell.TableCellProperties?.HorizontalMerge is { } merge && (merge.Val is null || merge.Val.Value == MergedCellValues.Continue))
                        {
                            colCursor += GridSpanOf(cell);
                            continue;
                        }
                        var sizeText = cell.TableCellProperties?.TableCellWidth?.Width?.Value;
                        var rawWidth = sizeText is not null && long.TryParse(sizeText, out var parsed) && parsed > 0 ? parsed : 0L;
                        var span = 1;
                        var units = GridSpanOf(cell);
                        // The span counts the continuation cells that follow the start cell, and
                        // units counts the grid columns all of them cover. A restart cell or a
                        // cell with no hMerge ends the span.
                        while (i + span < cells.Count)
                        {
                            var next = cells[i + span].TableCellProperties?.HorizontalMerge;
                            if (next is null || (next.Val is not null && next.Val.Value != MergedCellValues.Continue))
                            {
                                break;
                            }
                            units += GridSpanOf(cells[i + span]);
                            span += 1;
                        }
                        if (rawWidth > 0 && units > 0)
                        {
                            // The merged width is split evenly over its grid columns, with integer
                            // division. For example, 3001 twips over 3 columns gives 1000 per
                            // column, and the remainder is dropped.
                            var perCell = rawWidth / units;
                            for (var k = 0; k < units; k++)
                            {
                                if (!columnWidthMap.TryGetValue(colCursor + k, out var list))
                                {
                                    list = [];
                                    columnWidthMap[colCursor + k] = list;
                                }
                                list.Add(perCell);
                                // colsUsed holds the highest column index that received a width,
                                // not a count. That is why the loop below runs up to and including
                                // it, or the widest row's last column if that lies further right.
                                colsUsed = Math.Max(colsUsed, colCursor + k);
                            }
                        }
                        i += span - 1;
                        colCursor += units;
                    }
                }

                var inferredWidths = new List<long>();
                for (var c = 0; c <= Math.Max(colsUsed, maxColumnCountSeen - 1); c++)
                {
                    // Each column keeps the largest width any row reported for it, so one wide row
                    // wins over narrower ones.
                    inferredWidths.Add(columnWidthMap.TryGetValue(c, out var list) && list.Count > 0 ? list.Max() : 0);
                }

                var sumKnown = inferredWidths.Where(x => x > 0).DefaultIfEmpty(0).Sum();
                // Columns with no width get the average of the known columns. With nothing known,
                // or an average under 200 twips, they get 680 instead.
                var defaultPer = sumKnown > 0 ? sumKnown / Math.Max(1, inferredWidths.Count(x => x > 0)) : 680;
                if (defaultPer < 200)
                {
                    defaultPer = 680;
                }

                for (var c = 0; c < inferredWidths.Count; c++)
                {
                    if (inferredWidths[c] <= 0)
                    {
                        inferredWidths[c] = defaultPer;
                    }
                }

                gridWidths = inferredWidths;
            }

            var gridSum = gridWidths.Sum();
            // Columns are scaled only when the grid is wider than the body. A grid that fits keeps
            // its widths, even if the rebuilt list is never written back.
            if (gridSum > bodyWidth && gridSum > 0)
            {
                var scale = (double)bodyWidth / gridSum;
                // Each column keeps at least 20 twips. The rounding loss, or the extra added by
                // that minimum, goes to the last column so the sum equals bodyWidth exactly. For
                // example, columns of 8000 and 8000 on a 9026 body scale to 4513 each, and the
                // last column absorbs the difference of 0.
                var widths = gridWidths.Select(x => Math.Max(20L, (long)(x * scale))).ToList();
                var diff = bodyWidth - widths.Sum();
                if (widths.Count > 0)
                {
                    widths[^1] += diff;
                }

                if (grid is null)
                {
                    grid = new TableGrid();
                    var props = table.GetFirstChild<TableProperties>();
                    if (props is null)
                    {
                        props = table.PrependChild(new TableProperties());
                    }
                    // A new grid is placed directly after tblPr as a sibling of it.
                    props.InsertAfterSelf(grid);
                }
                else
                {
                    grid.RemoveAllChildren<GridColumn>();
                }

                foreach (var w in widths)
                {
                    grid.Append(new GridColumn { Width = w.ToString() });
                }

                foreach (var row in rows)
                {
                    var cells = row.Elements<TableCell>().ToList();
                    var colIndex = 0;
                    for (var i = 0; i < cells.Count; i++)
                    {
                        var cell = cells[i];
                        if (cell.TableCellProperties?.HorizontalMerge is { } merge && (merge.Val is null || merge.Val.Value == MergedCellValues.Continue))
                        {
                            colIndex += GridSpanOf(cell);
                            continue;
                        }
                        var span = 1;
                        var units = GridSpanOf(cell);
                        while (i + span < cells.Count)
                        {
                            var next = cells[i + span].TableCellProperties?.HorizontalMerge;
                            if (next is null || (next.Val is not null && next.Val.Value != MergedCellValues.Continue))
                            {
                                break;
                            }
                            units += GridSpanOf(cells[i + span]);
                            span += 1;
                        }
                        long cellTargetWidth = 0;
                        // The cell width is the sum of the spanned grid columns. Spans that reach
                        // past the grid are cut off at the last column.
                        for (var k = colIndex; k < colIndex + units && k < widths.Count; k++)
                        {
                            cellTargetWidth += widths[k];
                        }
                        var cellProps = cell.TableCellProperties ?? cell.PrependChild(new TableCellProperties());
                        cellProps.TableCellWidth = new TableCellWidth
                        {
                            Type = TableWidthUnitValues.Dxa,
                            Width = cellTargetWidth.ToString()
                        };
                        i += span - 1;
                        colIndex += units;
                    }
                }
            }

            var renderedRowsReal = table.Elements<TableRow>().ToList();
            var perRowTwips = new List<long>();
            var knownHeights = renderedRowsReal
                .SelectMany(r => r.TableRowProperties?.Elements<TableRowHeight>() ?? Enumerable.Empty<TableRowHeight>())
                .Where(h => h.Val?.Value is > 0)
                .Select(h => (long)h.Val!.Value)
                .OrderBy(v => v)
                .ToList();
            // The upper median of the declared row heights is used; with values 300, 400, 500 and
            // 600 it is 500. When no row declares a height, the fallback is 340 twips.
            var medianTwips = knownHeights.Count > 0 ? knownHeights[knownHeights.Count / 2] : 340;
            if (medianTwips <= 0)
            {
                medianTwips = 340;
            }

            foreach (var row in renderedRowsReal)
            {
                var rowProps = row.TableRowProperties;
                if (rowProps is null)
                {
                    rowProps = row.PrependChild(new TableRowProperties());
                }

                var rowHeights = rowProps.Elements<TableRowHeight>().ToList();
                var existing = rowHeights.FirstOrDefault(h => h.Val?.Value is > 0);
                long rowTargetTwips;
                if (existing?.Val?.Value is uint existingValue)
                {
                    rowTargetTwips = existingValue;
                }
                else
                {
                    rowTargetTwips = medianTwips;
                }

                if (rowTargetTwips <= 0)
                {
                    rowTargetTwips = medianTwips;
                }

                // Only the first trHeight is kept. It is then overwritten, even if the positive
                // value came from a later entry.
                for (var k = 1; k < rowHeights.Count; k++)
                {
                    rowHeights[k].Remove();
                }

                var targetEntry = rowHeights.FirstOrDefault();
                if (targetEntry is null)
                {
                    targetEntry = rowProps.AppendChild(new TableRowHeight { Val = (uint)rowTargetTwips });
                }
                else
                {
                    targetEntry.Val = (uint)rowTargetTwips;
                }

                // An exact height rule stops Word from growing a row to fit its content.
                // Overflowing text is clipped rather than pushing the table onto another page.
                targetEntry.HeightType = HeightRuleValues.Exact;
                perRowTwips.Add(rowTargetTwips);
            }

            // The body height has a floor of 2000 twips so that tiny or odd page sizes still leave
            // a usable target.
            var bodyTarget = Math.Max(2000, pageHeight - marginTop - marginBottom);
            var tableEstimated = perRowTwips.Sum();

            // The fixed 2880 stands for the default top and bottom margins of 1440 each, whatever
            // the real margins are. The smaller of this limit and the body-based limit applies.
            var pageLimit = pageHeight - 2880 - BottomSlackTwips;
            if (pageLimit < 2000)
            {
                pageLimit = bodyTarget - BottomSlackTwips;
            }

            var bottomSlack = Math.Min(bodyTarget - BottomSlackTwips, pageLimit);
            if (tableEstimated > bottomSlack)
            {
                var scale = (double)bottomSlack / tableEstimated;
                var index = 0;
                foreach (var row in renderedRowsReal)
                {
                    var rowHeight = row.TableRowProperties?.GetFirstChild<TableRowHeight>();
                    if (rowHeight is not null)
                    {
                        // Rows are scaled proportionally with a 300-twip floor. Because of that
                        // floor, many short rows can still add up to more than the limit.
                        rowHeight.Val = (uint)Math.Max(300L, (long)(perRowTwips[index] * scale));
                    }
                    index += 1;
                }
            }

            foreach (var cell in table.Descendants<TableCell>().ToList())
            {
                foreach (var p in cell.Elements<Paragraph>())
                {
                    // Every cell paragraph gets zero spacing before and after and single line
                    // spacing, replacing any spacing it had. Only paragraphs directly inside a
                    // cell are changed.
                    var pProps = p.ParagraphProperties ?? p.PrependChild(new ParagraphProperties());
                    var spacing = new SpacingBetweenLines
                    {
                        Before = "0",
                        After = "0",
                        Line = "240",
                        LineRule = LineSpacingRuleValues.Auto
                    };
                    pProps.SpacingBetweenLines = spacing;
                }
            }

            foreach (var run in table.Descendants<Run>())
            {
                var runProps = run.RunProperties;
                if (runProps is null)
                {
                    continue;
                }

                // Only 16pt text, stored as 32 half-points, is reduced to 12pt. The complex-script
                // size is changed only when it is also 32.
                if (runProps.FontSize?.Val?.Value == "32")
                {
                    runProps.FontSize.Val = "24";
                    if (runProps.FontSizeComplexScript?.Val?.Value == "32")
                    {
                        runProps.FontSizeComplexScript.Val = "24";
                    }
                }
            }

            // This runs once per table, over the paragraph directly after it. If that paragraph is
            // empty and carries a section break, the break is moved into this table's last cell.
            foreach (var p in table.ElementsAfter().Take(1).OfType<Paragraph>().ToList())
            {
                var pProps = p.ParagraphProperties;
                var sectLink = pProps?.GetFirstChild<SectionProperties>();
                if (sectLink is null)
                {
                    continue;
                }

                // Paragraphs with visible text keep their section break where it is.
                if ((p.InnerText ?? string.Empty).Trim().Length > 0)
                {
                    continue;
                }

                var tableRows = table.Elements<TableRow>().ToList();
                TableCell? lastCell = null;
                if (tableRows.Count > 0)
                {
                    var lastRow = tableRows[^1];
                    lastCell = lastRow.Elements<TableCell>().LastOrDefault();
                }

                if (lastCell is null)
                {
                    continue;
                }

                var cellParagraphs = lastCell.Elements<Paragraph>().ToList();
                var trailing = cellParagraphs.LastOrDefault();
                if (trailing is null)
                {
                    trailing = lastCell.AppendChild(new Paragraph());
                }

                var trailingProps = trailing.ParagraphProperties ?? trailing.PrependChild(new ParagraphProperties());
                // Any section break already in the trailing cell paragraph is replaced, so that
                // paragraph ends up with exactly one sectPr.
                trailingProps.RemoveAllChildren<SectionProperties>();
                trailingProps.AppendChild(sectLink.CloneNode(true));
                p.Remove();
            }
        }

        doc.Save();
    }

    private static int GridSpanOf(TableCell cell) => Math.Max(1, cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1);

    private static long ComputePhysicalTableWidth(Table table)
    {
        long maxGridSum = 0;
        foreach (var row in table.Elements<TableRow>())
        {
            long rowSum = 0;
            foreach (var cell in row.Elements<TableCell>())
            {
                var hm = cell.TableCellProperties?.HorizontalMerge;
                if (hm is null || (hm.Val is not null && hm.Val.Value != MergedCellValues.Continue))
                {
                    var widthText = cell.TableCellProperties?.TableCellWidth?.Width?.Value;
                    if (widthText is not null && long.TryParse(widthText, out var w) && w > 0)
                    {
                        rowSum += w;
                    }
                }
            }

            maxGridSum = Math.Max(maxGridSum, rowSum);
        }

        return maxGridSum;
    }
}
