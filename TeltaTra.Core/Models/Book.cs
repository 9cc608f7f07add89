using System.Text.Json.Serialization;

namespace TeltaTra.Core.Models;

/// <summary>
/// The whole project: an ordered set of PDF documents (their pages concatenated
/// into one logical score) plus the songs cut out of those pages. Everything is
/// addressed by a single 0-based "global page" number.
/// </summary>
public sealed class Book
{
    public const int CurrentFormatVersion = 1;

    public int FormatVersion { get; set; } = CurrentFormatVersion;

    /// <summary>
    /// A stable identity for this book that survives every edit and export. It is
    /// what lets two devices recognise that a file they both hold is the same
    /// book — and find the recordings attached to it — even when the title and
    /// file name differ.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "Untitled Book";
    public DateTimeOffset Modified { get; set; } = DateTimeOffset.Now;

    public List<PdfDocumentRef> Documents { get; set; } = new();
    public List<Song> Songs { get; set; } = new();

    /// <summary>
    /// Recomputed on every access.
    /// </summary>
    [JsonIgnore]
    public int TotalPages => Documents.Sum(d => d.PageCount);

    /// <summary>Which document and which page inside it a global page number refers to.</summary>
    public (PdfDocumentRef Document, int LocalPage)? ResolvePage(int globalPage)
    {
        // Negative pages and pages past the last document both give null. Example: with documents
        // of 3 and 5 pages, global page 4 is page 1 of the second.
        if (globalPage < 0) return null;
        int remaining = globalPage;
        foreach (var doc in Documents)
        {
            if (remaining < doc.PageCount)
                return (doc, remaining);
            remaining -= doc.PageCount;
        }
        return null;
    }

    public int FirstPageOf(PdfDocumentRef doc)
    {
        int offset = 0;
        foreach (var d in Documents)
        {
            // Matches by reference or by Id, so an equal copy of a document still finds its
            // offset. Returns -1 when it is absent.
            if (ReferenceEquals(d, doc) || d.Id == doc.Id) return offset;
            offset += d.PageCount;
        }
        return -1;
    }

    /// <summary>
    /// Returns the first match in list order. AddSongAt and NormalizeSongs leave the list sorted by
    /// StartPage.
    /// </summary>
    public Song? SongAtPage(int globalPage) =>
        Songs.FirstOrDefault(s => s.ContainsPage(globalPage));

    public Song? SongStartingAt(int globalPage) =>
        Songs.FirstOrDefault(s => s.StartPage == globalPage);

    [JsonIgnore]
    public IEnumerable<Song> SongsInPageOrder => Songs.OrderBy(s => s.StartPage);

    /// <summary>Every media source the book references, for packaging and preparation.</summary>
    public IEnumerable<MediaSource> AllMediaSources()
    {
        foreach (var d in Documents) yield return d.Source;
        foreach (var s in Songs)
            foreach (var r in s.Recordings) yield return r.Source;
    }

    public Song AddSongAt(int startPage, string? title = null)
    {
        var next = Songs.Where(s => s.StartPage > startPage).OrderBy(s => s.StartPage).FirstOrDefault();
        // The song runs to just before the next song, or to the last page. Example: starting at 5
        // with the next song at 9 gives pages 5–8. Max keeps an empty book at one page.
        int end = next is null ? Math.Max(startPage, TotalPages - 1) : next.StartPage - 1;
        var song = new Song
        {
            Title = title ?? $"Song {Songs.Count + 1}",
            StartPage = startPage,
            PageCount = Math.Max(1, end - startPage + 1),
        };

        // Only the closest earlier song is trimmed. A song already starting at startPage is
        // neither trimmed nor used as the end bound.
        var previous = Songs.Where(s => s.StartPage < startPage).OrderByDescending(s => s.StartPage).FirstOrDefault();
        if (previous is not null && previous.EndPage >= startPage)
            previous.PageCount = Math.Max(1, startPage - previous.StartPage);

        Songs.Add(song);
        // Re-sorted so lookups and NormalizeSongs see page order.
        Songs.Sort((a, b) => a.StartPage.CompareTo(b.StartPage));
        return song;
    }

    /// <summary>
    /// After pages are inserted or removed, songs whose range no longer fits are
    /// clamped back into the book. Recording timings outside the range are
    /// discarded because their pages are gone.
    /// </summary>
    public void NormalizeSongs()
    {
        int max = TotalPages;
        // Starts are clamped into the book first, then sorted, because each song's end is bounded
        // by where the next song really starts.
        foreach (var s in Songs) s.StartPage = max == 0 ? 0 : Math.Clamp(s.StartPage, 0, max - 1);
        Songs.Sort((a, b) => a.StartPage.CompareTo(b.StartPage));
        for (int i = 0; i < Songs.Count; i++)
        {
            var song = Songs[i];
            // With no pages, every song is pinned to page 0 with one page, and its recordings are
            // left untouched.
            if (max == 0) { song.StartPage = 0; song.PageCount = 1; continue; }

            // Example: with 10 pages and songs at 2 and 6, the first may span 2–5 and the last
            // 6–9.
            int nextStart = i + 1 < Songs.Count ? Songs[i + 1].StartPage - 1 : max - 1;
            // If the next song starts at or before this one, this song keeps a single page.
            int end = Math.Max(song.StartPage, nextStart);
            // Only shrinks. A song never grows to fill pages freed around it.
            song.PageCount = Math.Clamp(song.PageCount, 1, end - song.StartPage + 1);

            foreach (var r in song.Recordings)
            {
                r.PageTimings.RemoveAll(t => t.PageOffset >= song.PageCount || t.PageOffset < 0);
                r.Markers.RemoveAll(m => m.PageOffset >= song.PageCount || m.PageOffset < 0);
                r.Markers.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
                r.PageTimings.Sort((a, b) => a.PageOffset.CompareTo(b.PageOffset));
            }
        }
    }
}
