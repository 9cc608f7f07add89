namespace TeltaTra.Core.Models;

/// <summary>A point in a recording tied to a position on one of the song's pages.</summary>
public sealed class TimeMarker
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public double TimeMs { get; set; }
    /// <summary>
    /// Song-relative. NormalizeSongs drops markers whose offset falls outside the song.
    /// </summary>
    public int PageOffset { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public string? Label { get; set; }
}
