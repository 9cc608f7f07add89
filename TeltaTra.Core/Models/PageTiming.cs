namespace TeltaTra.Core.Models;

/// <summary>When a page of the song begins within a recording.</summary>
public sealed class PageTiming
{
    /// <summary>
    /// Offset from the song's StartPage, not a global page number.
    /// </summary>
    public int PageOffset { get; set; }
    public double TimeMs { get; set; }
}
