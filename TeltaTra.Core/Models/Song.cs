using System.Text.Json.Serialization;

namespace TeltaTra.Core.Models;

/// <summary>
/// A song is a contiguous run of pages in the book.
/// </summary>
public sealed class Song
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    public int StartPage { get; set; }
    /// <summary>
    /// Book keeps every song at least one page long.
    /// </summary>
    public int PageCount { get; set; } = 1;

    /// <summary>Everything recorded for this song, across both tracks.</summary>
    public List<Recording> Recordings { get; set; } = new();

    /// <summary>
    /// How big the player's view of this song is. It renders the pages as one
    /// strip, so the page geometry is fixed by the book — what can differ from
    /// song to song is how many lines fit at once, and that is decided by the
    /// highlight. Shrinking the highlight enlarges the lines it sees.
    ///
    /// The player is a window on the page, so song boundaries are not boundaries
    /// of the view: there is nothing to crop to one but the highlight.
    /// </summary>
    public double HighlightHeight { get; set; } = 0.08;

    /// <summary>
    /// Inclusive. Example: StartPage 4 and PageCount 3 give EndPage 6.
    /// </summary>
    [JsonIgnore] public int EndPage => StartPage + PageCount - 1;

    public bool ContainsPage(int globalPage) => globalPage >= StartPage && globalPage <= EndPage;
}
