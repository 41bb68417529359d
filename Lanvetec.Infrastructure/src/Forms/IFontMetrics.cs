namespace Lanvetec.Infrastructure.Forms;

/// <summary>Measures text and line heights using real font rasterization.
/// Used to verify a filled value fits its destination cell without overlapping the next row/column.
/// When <see cref="Available"/> is false callers must fall back to heuristics.</summary>
public interface IFontMetrics
{
    /// <summary>Width in points of <paramref name="text"/> rendered in the given font.</summary>
    double MeasureWidthPt(string text, string fontFamily, double fontSizePt, bool bold);

    /// <summary>Line height in points for one line of the given font.</summary>
    double LineHeightPt(string fontFamily, double fontSizePt, bool bold);

    /// <summary>True when a real font rasterizer is available. False means callers should fall back to estimates.</summary>
    bool Available { get; }
}
