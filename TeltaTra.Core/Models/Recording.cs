namespace TeltaTra.Core.Models;

/// <summary>
/// One recording attached to a song. Several recordings can hang off the same
/// song, and exactly one of them is "active" at a time while the song is open.
/// Storing them separately (rather than a flat list of pages with audio) is what
/// lets a song keep its audio when it gets split or merged.
/// </summary>
public sealed class Recording
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public MediaSource Source { get; set; } = new();

    public double DurationMs { get; set; }

    /// <summary>
    /// The moment each page begins, relative to the start of the recording.
    /// Keyed by the song-relative page offset, so the values stay valid when
    /// the song is later moved or resized.
    /// </summary>
    public List<PageTiming> PageTimings { get; set; } = new();
    /// <summary>
    /// Book.NormalizeSongs sorts these by TimeMs and PageTimings by PageOffset.
    /// </summary>
    public List<TimeMarker> Markers { get; set; } = new();
}
