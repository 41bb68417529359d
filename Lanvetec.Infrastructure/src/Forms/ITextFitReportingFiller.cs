using System.Collections.Generic;

namespace Lanvetec.Infrastructure.Forms;

/// <summary>Optional capability: fillers that verify rendered text against real font metrics and report
/// whether each filled value fits its destination cell without overlapping row/column boundaries.</summary>
public interface ITextFitReportingFiller
{
    /// <summary>Per-region fit report from the most recent fill.</summary>
    IReadOnlyList<TextFitEntry> LastFitReport { get; }

    /// <summary>Number of merged regions encountered in the most recent fill.</summary>
    int LastMergedRegions { get; }
}
