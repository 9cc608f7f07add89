namespace TeltaTra.Core.Timing;

/// <summary>
/// A rectangle of the page to highlight, in normalized page coordinates.
/// </summary>
public readonly record struct HighlightRegion(int PageOffset, double X1, double Y1, double X2, double Y2)
{
    /// <summary>
    /// Width and Height share the normalized units of the corners, 0 to 1 of the page.
    /// </summary>
    public double Width => X2 - X1;
    public double Height => Y2 - Y1;
}
