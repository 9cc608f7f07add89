using TeltaTra.Core.Models;

namespace TeltaTra.Core.Timing;

/// <summary>
/// All playback-position math.
///
/// Key model reminder: every position is a (pageOffset, x, y, time) tuple. Page
/// offsets are absolute, so a two-page spread is exactly two consecutive entries
/// of this same list.
/// </summary>
public static class TimingEngine
{
    // ------------------------------------------------------------------
    // Marker lookup
    // ------------------------------------------------------------------

    /// <summary>The most advanced page currently on screen at <paramref name="timeMs"/>.</summary>
    public static int PageOffsetAt(Recording recording, double timeMs)
    {
        // Each page's split time marks where that page starts. Of the splits
        // already reached, the latest one decides the page.
        int page = 0;
        // Starts below any real time so the first split reached always wins.
        double latestSplit = double.NegativeInfinity;
        foreach (PageTiming pt in recording.PageTimings)
        {
            // Page 0 has no split and starts at zero; splits later than timeMs are not reached
            // yet.
            if (pt.PageOffset == 0 || pt.TimeMs > timeMs)
            {
                continue;
            }
            // >= plus Math.Max sends tied splits to the higher page: pages 1 and 2 both at 10000
            // ms give page 2 at 12000 ms.
            if (pt.TimeMs >= latestSplit)
            {
                latestSplit = pt.TimeMs;
                page = Math.Max(page, pt.PageOffset);
            }
        }
        // 0 when no split has been reached, including when there are no splits.
        return page;
    }

    /// <summary>
    /// The time at which a page starts. Jumping to a specific page goes straight
    /// to its page break.
    /// </summary>
    public static double PageStartTime(Recording recording, int pageOffset)
    {
        // Page 0 and negative offsets always start at zero.
        if (pageOffset <= 0)
        {
            return 0;
        }

        // SetPageStart keeps one split per page, so the first match is the only one.
        PageTiming? set = recording.PageTimings.FirstOrDefault(t => t.PageOffset == pageOffset);
        if (set != null)
        {
            return set.TimeMs;
        }

        // No split was recorded for that page. Fall back to the latest split
        // of an earlier page rather than the beginning of the recording.
        PageTiming? fallback = recording.PageTimings
            .Where(t => t.PageOffset < pageOffset)
            .OrderByDescending(t => t.PageOffset)
            .FirstOrDefault();
        // With splits only for pages 1 and 3, page 2 starts at page 1's time; with none earlier,
        // at 0.
        return fallback?.TimeMs ?? 0;
    }

    /// <summary>Whether Setup Mode has set a split for <paramref name="pageOffset"/> yet.</summary>
    public static bool HasPageTiming(Recording recording, int pageOffset)
        => pageOffset == 0 || recording.PageTimings.Any(t => t.PageOffset == pageOffset);

    /// <summary>
    /// Set Setup Mode split: move the start of <paramref name="pageOffset"/> to
    /// <paramref name="timeMs"/>, in either direction. Splits have to stay in
    /// order for <see cref="PageOffsetAt"/>, so any split that would otherwise
    /// cross this one is pulled onto it; each one stays where it was when it is
    /// not in the way.
    /// </summary>
    public static void SetPageStart(Recording recording, int pageOffset, double timeMs)
    {
        // Page 0 is fixed at zero and cannot be moved.
        if (pageOffset <= 0)
        {
            return;
        }
        // Negative times are clamped to the start of the recording.
        timeMs = Math.Max(0, timeMs);
        PageTiming? existing = recording.PageTimings.FirstOrDefault(t => t.PageOffset == pageOffset);
        if (existing == null)
        {
            recording.PageTimings.Add(new PageTiming { PageOffset = pageOffset, TimeMs = timeMs });
        }
        else
        {
            existing.TimeMs = timeMs;
        }
        // With splits 10 s, 20 s, 30 s for pages 1 to 3, moving page 2 to 35 s pulls page 3 to 35
        // s; moving it to 5 s pulls page 1 to 5 s.
        foreach (PageTiming pt in recording.PageTimings)
        {
            if (pt.PageOffset < pageOffset && pt.TimeMs > timeMs)
            {
                pt.TimeMs = timeMs;
            }
            if (pt.PageOffset > pageOffset && pt.TimeMs < timeMs)
            {
                pt.TimeMs = timeMs;
            }
        }
        // Ordered by page, the list's times are then non-decreasing too.
        recording.PageTimings.Sort((a, b) => a.PageOffset.CompareTo(b.PageOffset));
    }

    /// <summary>Remove the split at <paramref name="pageOffset"/>; the page then starts where the one before it ends.</summary>
    public static void ClearPageStart(Recording recording, int pageOffset)
        => recording.PageTimings.RemoveAll(t => t.PageOffset == pageOffset);

    /// <summary>The last marker at or before <paramref name="timeMs"/> - the one under the playhead right now.</summary>
    public static TimeMarker? CurrentMarker(Recording recording, double timeMs)
    {
        TimeMarker? best = null;
        foreach (TimeMarker m in recording.Markers)
        {
            // >= lets the later of two equal-time markers in list order win.
            if (m.TimeMs <= timeMs && (best == null || m.TimeMs >= best.TimeMs))
            {
                best = m;
            }
        }
        return best;
    }

    /// <summary>
    /// The earliest marker strictly after timeMs; null when none is later.
    /// </summary>
    public static TimeMarker? NextMarker(Recording recording, double timeMs)
    {
        TimeMarker? best = null;
        foreach (TimeMarker m in recording.Markers)
        {
            if (m.TimeMs > timeMs && (best == null || m.TimeMs < best.TimeMs))
            {
                best = m;
            }
        }
        return best;
    }

    /// <summary>
    /// The earliest marker that follows <paramref name="marker"/>. Markers at the
    /// same time count as following only when their id sorts after this one.
    /// </summary>
    public static TimeMarker? MarkerAfter(Recording recording, TimeMarker marker)
    {
        TimeMarker? after = null;
        foreach (TimeMarker candidate in recording.Markers)
        {
            // Skips the marker itself, by reference or by id, and anything earlier.
            if (ReferenceEquals(candidate, marker) || candidate.Id == marker.Id || candidate.TimeMs < marker.TimeMs)
            {
                continue;
            }

            // For an equal-time candidate, skip it unless its id comes after
            // this marker's.
            if (candidate.TimeMs == marker.TimeMs && string.CompareOrdinal(candidate.Id, marker.Id) <= 0)
            {
                continue;
            }
            // Strict < keeps the first of equal-time candidates in list order, not the one with
            // the lowest id.
            if (after == null || candidate.TimeMs < after.TimeMs)
            {
                after = candidate;
            }
        }
        // Null when the marker is the last one.
        return after;
    }

    // ------------------------------------------------------------------
    // The hit target
    // ------------------------------------------------------------------

    /// <summary>
    /// True when two markers are on the same printed line.
    /// </summary>
    public static bool OnSameLine(Song song, TimeMarker a, TimeMarker b)
        => a.PageOffset == b.PageOffset && Math.Abs(a.Y - b.Y) < song.HighlightHeight * 0.75;

    /// <summary>
    /// What to light up at <paramref name="timeMs"/>. The hot region is the current
    /// marker's own height-sized band, extended to the next marker when that marker
    /// is further along the same line and to the end of the page when it isn't.
    /// </summary>
    public static HighlightRegion? HighlightAt(Song song, Recording recording, double timeMs)
    {
        TimeMarker? current = CurrentMarker(recording, timeMs);
        if (current == null)
        {
            return null;
        }

        TimeMarker? next = MarkerAfter(recording, current);
        // The band never vanishes and never covers more than half the page.
        double height = Math.Clamp(song.HighlightHeight, 0.01, 0.5);
        // Y 0.02 with height 0.1 gives y1 0 and y2 0.07, so bands near an edge are cut short.
        double y1 = Math.Clamp(current.Y - height / 2, 0, 1);
        double y2 = Math.Clamp(current.Y + height / 2, 0, 1);

        // A next marker to the left of the current one counts as a new line and falls through to
        // the page edge.
        if (next != null && OnSameLine(song, current, next) && next.X > current.X)
        {
            return new HighlightRegion(current.PageOffset, current.X, y1, next.X, y2);
        }
        return new HighlightRegion(current.PageOffset, current.X, y1, 1, y2);
    }

    /// <summary>
    /// Turn a tap into a playback time.
    /// </summary>
    public static double TimeForTap(Song song, Recording recording, int pageOffset, double x, double y)
    {
        // Only markers on the tapped page compete; markers on other pages of a spread are ignored.
        List<TimeMarker> onPage = recording.Markers.Where(m => m.PageOffset == pageOffset).ToList();
        if (onPage.Count == 0)
        {
            // The page has no markers yet, so jump to the start of that page.
            return PageStartTime(recording, pageOffset);
        }

        // Height 0.08 gives a tolerance of 0.06 above or below the tap.
        double lineTolerance = Math.Clamp(song.HighlightHeight, 0.01, 0.5) * 0.75;
        List<TimeMarker> onLine = onPage.Where(m => Math.Abs(m.Y - y) <= lineTolerance).ToList();
        TimeMarker target;
        if (onLine.Count > 0)
        {
            // Tap anywhere along a line jumps to the last marker at or left of the tap.
            target = onLine.Where(m => m.X <= x).OrderByDescending(m => m.X).FirstOrDefault()
                     ?? onLine.OrderBy(m => m.X).First();
        }
        else
        {
            // Vertical distance costs four times as much: from a tap at (0.5, 0.5), (0.1, 0.55)
            // scores 0.6 and beats (0.5, 0.7) at 0.8.
            target = onPage.OrderBy(m => Math.Abs(m.Y - y) * 4 + Math.Abs(m.X - x)).First();
        }

        // If the tap is between this marker and the next one on the same line,
        // interpolate: x proportional along the segment maps to t proportional
        // between the two times.
        TimeMarker? next = MarkerAfter(recording, target);
        // Target at x 0.2 and 10000 ms, next at x 0.6 and 14000 ms, tap at x 0.3: frac 0.25 gives
        // 11000 ms.
        if (next != null && OnSameLine(song, target, next) && next.X > target.X && x > target.X && x < next.X)
        {
            double frac = (x - target.X) / (next.X - target.X);
            return target.TimeMs + frac * (next.TimeMs - target.TimeMs);
        }
        // Taps left of a line's first marker or past its last one land on that marker's own time.
        return target.TimeMs;
    }

    // ------------------------------------------------------------------
    // Editing
    // ------------------------------------------------------------------

    /// <summary>Drop a bookmark exactly where she tapped. The time is measured, not typed.</summary>
    public static TimeMarker AddMarker(Recording recording, int pageOffset, double x, double y, double timeMs, string? label = null)
    {
        // Coordinates are clamped onto the page and the time to zero or later.
        var marker = new TimeMarker
        {
            PageOffset = pageOffset,
            X = Math.Clamp(x, 0, 1),
            Y = Math.Clamp(y, 0, 1),
            TimeMs = Math.Max(0, timeMs),
            Label = label,
        };
        recording.Markers.Add(marker);
        // Markers stay ordered by time after every add.
        recording.Markers.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
        return marker;
    }

    /// <summary>
    /// For use after marker times change outside AddMarker.
    /// </summary>
    public static void SortMarkers(Recording recording)
        => recording.Markers.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));

    // ------------------------------------------------------------------
    // Spreads
    // ------------------------------------------------------------------

    /// <summary>The spread that holds a given page offset.</summary>
    public static int SpreadIndexForPage(int pageOffset) => Math.Max(0, pageOffset) / 2;

    /// <summary>
    /// Which real pages end up on screen for a given page offset. With an odd
    /// page count the last spread holds a single page.
    /// </summary>
    public static int[] VisiblePages(int pageOffset, int songPageCount, bool twoPages)
    {
        // No pages means nothing to show.
        if (songPageCount <= 0)
        {
            return Array.Empty<int>();
        }
        // Out-of-range offsets snap to the first or last page.
        pageOffset = Math.Clamp(pageOffset, 0, songPageCount - 1);
        if (!twoPages)
        {
            return new[] { pageOffset };
        }
        // Spreads start on even offsets: offset 5 shows pages 4 and 5.
        int start = SpreadIndexForPage(pageOffset) * 2;
        // With 5 pages, offset 4 gives start 4 and no partner, so a single page.
        if (start + 1 >= songPageCount)
        {
            return new[] { start };
        }
        return new[] { start, start + 1 };
    }

    // ------------------------------------------------------------------
    // Formatting
    // ------------------------------------------------------------------

    /// <summary>The clock readout. One implementation, so every platform agrees on the time.</summary>
    public static string FormatTime(double ms)
    {
        // NaN and negative times read as zero.
        if (double.IsNaN(ms) || ms < 0)
        {
            ms = 0;
        }
        var span = TimeSpan.FromMilliseconds(ms);
        // 3725000 ms reads "1:02:05"; at an hour or more the tenths are dropped.
        if (span.TotalHours >= 1)
        {
            return $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}";
        }
        // Under an hour: minutes, seconds and tenths, so 65432 ms reads "1:05.4".
        return $"{span.Minutes}:{span.Seconds:00}.{span.Milliseconds / 100}";
    }
}
