/*
 * Unit tests for the core rules. Book packages keep embedded entry names distinct even when they
 * differ only by case, skip entries that would land outside the cache, and refuse archives without
 * a book.json. Books map global page numbers onto their PDF documents and keep songs within the
 * book's pages. Downloads are cached per address while HTML answers are rejected, and PDF pages
 * render at the requested width. Timing splits and markers decide pages, highlights and tap times,
 * and the position clock runs at its rate, holds while paused and ignores small corrections.
 */
using System.IO.Compression;
using System.Net;
using TeltaTra.Core.Audio;
using TeltaTra.Core.Models;
using TeltaTra.Core.Packaging;
using TeltaTra.Core.Pdf;
using TeltaTra.Core.Timing;
using Xunit;

namespace TeltaTra.Tests;

public class BookPackageTests
{
    [Fact]
    public async Task Embedded_entry_names_stay_unique()
    {
        string dir = TestApp.NewFolder();
        var book = new Book();
        var song = book.AddSongAt(0);
        foreach (string sub in new[] { "a", "b" })
        {
            Directory.CreateDirectory(Path.Combine(dir, sub));
            string file = TestFiles.Wav(Path.Combine(dir, sub, sub == "a" ? "take.wav" : "Take.wav"), 0.1);
            song.Recordings.Add(new Recording { Source = MediaSource.FromFile(file) });
        }
        string path = Path.Combine(dir, "b.pmbook");
        await BookPackage.SaveAsync(book, path, embedMedia: true);

        using var zip = ZipFile.OpenRead(path);
        var names = zip.Entries.Select(e => e.FullName).Where(n => n.StartsWith("media/")).ToList();
        // take.wav and Take.wav differ only by case, so a case-insensitive count of two shows that
        // the second file got its own entry name.
        Assert.Equal(2, names.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        var loaded = BookPackage.ReadManifest(path).Songs[0].Recordings;
        // Each recording in the manifest must refer to exactly one of the media entries actually
        // written to the archive.
        Assert.Equal(names.OrderBy(n => n), loaded.Select(r => r.Source.EntryName!).OrderBy(n => n));
    }

    [Fact]
    public async Task Entry_pointing_outside_the_cache_is_not_extracted_and_a_zip_without_book_json_is_refused()
    {
        string dir = TestApp.NewFolder();
        // An id of dots alone names no folder of its own.
        var book = new Book { Id = ".." };
        var song = book.AddSongAt(0);
        foreach (string entry in new[] { "../../escaped.wav", "media/take.wav" })
            song.Recordings.Add(new Recording
            {
                Source = new MediaSource { Kind = MediaSourceKind.Embedded, EntryName = entry, FileName = Path.GetFileName(entry) },
            });
        string path = Path.Combine(dir, "evil.pmbook");
        // The archive is built by hand so that book.json can list an entry name containing
        // parent-folder steps next to an ordinary one.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("book.json").Open())) w.Write(BookJson.Serialize(book));
            using (var w = new StreamWriter(zip.CreateEntry("../../escaped.wav").Open())) w.Write("x");
            using (var w = new StreamWriter(zip.CreateEntry("media/take.wav").Open())) w.Write("x");
        }
        string cache = Path.Combine(dir, "cache");
        var loaded = await BookPackage.LoadAsync(path, cache);

        // The escaping entry stays unresolved and nothing is written beside the package. The
        // ordinary entry lands under a folder named "file" inside the cache, because the id ".."
        // cannot serve as a folder name.
        Assert.Null(loaded.Songs[0].Recordings[0].Source.ResolvedPath);
        Assert.False(File.Exists(Path.Combine(dir, "escaped.wav")));
        Assert.StartsWith(Path.Combine(cache, "file") + Path.DirectorySeparatorChar, loaded.Songs[0].Recordings[1].Source.ResolvedPath);

        string plain = Path.Combine(dir, "plain.zip");
        using (var zip = ZipFile.Open(plain, ZipArchiveMode.Create)) zip.CreateEntry("readme.txt");
        // A zip holding only readme.txt has no book.json, so it must not load as a book.
        await Assert.ThrowsAsync<InvalidDataException>(() => BookPackage.LoadAsync(plain, cache));
    }
}

public class BookTests
{
    /// <summary>
    /// Two documents of 3 and 5 pages give global pages 0–7: pages 0–2 belong to A and pages 3–7 to
    /// B.
    /// </summary>
    private static Book TwoDocuments() => new()
    {
        Documents = { new PdfDocumentRef { Name = "A", PageCount = 3 }, new PdfDocumentRef { Name = "B", PageCount = 5 } },
    };

    [Fact]
    public void ResolvePage_and_FirstPageOf_map_global_pages()
    {
        var book = TwoDocuments();
        // Global page 4 is B's page 1 (4 − 3); pages -1 and 8 fall outside the eight pages.
        Assert.Equal((book.Documents[1], 1), book.ResolvePage(4));
        Assert.Null(book.ResolvePage(-1));
        Assert.Null(book.ResolvePage(8));
        // FirstPageOf matches by Id: a fresh ref carrying B's id gives B's first global page, 3,
        // and an unknown id gives -1.
        Assert.Equal(3, book.FirstPageOf(new PdfDocumentRef { Id = book.Documents[1].Id }));
        Assert.Equal(-1, book.FirstPageOf(new PdfDocumentRef()));
    }

    [Fact]
    public void AddSongAt_runs_to_the_next_song_and_trims_the_one_before()
    {
        var book = TwoDocuments();
        var first = book.AddSongAt(0);
        // A lone song starting at page 0 runs to the book's end, which is 8 pages.
        Assert.Equal(8, first.PageCount);
        var last = book.AddSongAt(6);
        var middle = book.AddSongAt(3);
        // The song at page 6 takes pages 6–7 (2 pages). The song at page 3 ends where the one at 6
        // starts (3 pages) and cuts the first song back to pages 0–2 (3 pages). Songs stays
        // ordered by start page, not by the order the songs were added.
        Assert.Equal((3, 3, 2), (first.PageCount, middle.PageCount, last.PageCount));
        Assert.Equal(new[] { first, middle, last }, book.Songs);
    }

    [Fact]
    public void NormalizeSongs_clamps_songs_and_trims_timings_and_markers()
    {
        var book = TwoDocuments();
        // Pages 5–9 overrun the 8-page book, and the second song at page 20 lies wholly outside
        // it.
        var song = new Song { StartPage = 5, PageCount = 5 };
        var rec = new Recording
        {
            PageTimings = { new PageTiming { PageOffset = 2, TimeMs = 20 }, new PageTiming { PageOffset = 1, TimeMs = 10 } },
            Markers = { new TimeMarker { PageOffset = 3, TimeMs = 5 }, new TimeMarker { PageOffset = 1, TimeMs = 30 }, new TimeMarker { PageOffset = 0, TimeMs = 1 } },
        };
        song.Recordings.Add(rec);
        book.Songs.Add(song);
        book.Songs.Add(new Song { StartPage = 20 });

        book.NormalizeSongs();

        // The later song is pulled back into the book before the first one's end is bounded by it.
        Assert.Equal((5, 2), (book.Songs[0].StartPage, book.Songs[0].PageCount));
        // The later song is clamped to the last page, 7, with one page. The first song then covers
        // pages 5–6, so the timing at offset 2 and the marker at offset 3 fall outside its two
        // pages and are dropped.
        Assert.Equal((7, 1), (book.Songs[1].StartPage, book.Songs[1].PageCount));
        Assert.Equal(new[] { 1 }, rec.PageTimings.Select(t => t.PageOffset));
        // The marker at 30 ms came before the one at 1 ms in the list, yet it is expected second.
        Assert.Equal(new[] { 1d, 30d }, rec.Markers.Select(m => m.TimeMs));
    }
}

public class MediaResolverTests
{
    [Fact]
    public async Task A_download_is_cached_per_address_and_a_web_page_never_is()
    {
        // Random.Shared.Next(50) picks a port in 47900–47949, which makes a clash with another run
        // less likely.
        int port = 47900 + Random.Shared.Next(50);
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        int requests = 0;
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await server.GetContextAsync(); } catch { return; }
                // Every request reaching the server is counted, so the test can show that a cached
                // address is fetched only once.
                requests++;
                // Any path containing "page" is answered as text/html; every other path gets 100
                // zero bytes labelled audio/mpeg.
                bool page = ctx.Request.Url!.AbsolutePath.Contains("page");
                ctx.Response.ContentType = page ? "text/html" : "audio/mpeg";
                await ctx.Response.OutputStream.WriteAsync(page ? "<html></html>"u8.ToArray() : new byte[100]);
                ctx.Response.Close();
            }
        });
        string cache = TestApp.NewFolder();
        var first = MediaSource.FromUrl($"http://127.0.0.1:{port}/song.mp3");
        var again = MediaSource.FromUrl($"http://127.0.0.1:{port}/song.mp3");

        Assert.True(await MediaResolver.EnsureResolvedAsync(first, cache));
        Assert.True(await MediaResolver.EnsureResolvedAsync(again, cache));
        // Two separate sources with the same address resolve to the same file, and only one
        // request reaches the server.
        Assert.Equal((first.ResolvedPath, 1), (again.ResolvedPath, requests));

        var src = MediaSource.FromUrl($"http://127.0.0.1:{port}/page/song.mp3");
        // An HTML answer behind an address ending in .mp3 is refused and leaves the source
        // unresolved.
        await Assert.ThrowsAsync<InvalidDataException>(() => MediaResolver.EnsureResolvedAsync(src, cache));
        Assert.False(src.IsResolved);
        // The downloads folder holds only the first file, so the refused page left nothing behind.
        Assert.Single(Directory.GetFiles(Path.Combine(cache, "downloads")));
        server.Stop();
    }
}

public class PdfTests
{
    [Fact]
    public void Pages_render_with_their_ink()
    {
        string pdf = TestFiles.Pdf(Path.Combine(TestApp.NewFolder(), "lines.pdf"), 2);
        using var doc = PdfDocument.Load(pdf);
        Assert.Equal(2, doc.PageCount);
        // Page index 1 rendered at width 306 yields a 306 × 396 image, and some byte below 128
        // shows that dark ink was drawn.
        var image = doc.Render(1, 306);
        Assert.Equal((306, 396), (image.Width, image.Height));
        Assert.Contains(image.Pixels, b => b < 128);
        // Page indexes start at zero, so index 2 of a two-page document is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => doc.Render(2, 100));
    }
}

public class TimingEngineTests
{
    /// <summary>
    /// Builds a recording from (page offset, start time) pairs, kept in the order given.
    /// </summary>
    private static Recording Splits(params (int Page, double Ms)[] splits) => new()
    {
        PageTimings = splits.Select(s => new PageTiming { PageOffset = s.Page, TimeMs = s.Ms }).ToList(),
    };

    [Fact]
    public void Page_offsets_and_page_starts_follow_the_splits()
    {
        // When two splits share a time, page 0 shows before it, and after it the later page, 2,
        // wins over page 1.
        var tied = Splits((1, 10000), (2, 10000));
        Assert.Equal(0, TimingEngine.PageOffsetAt(tied, 5000));
        Assert.Equal(2, TimingEngine.PageOffsetAt(tied, 12000));
        var gap = Splits((1, 10000), (3, 30000));
        // Page 2 has no split of its own, so time 20000 stays on page 1 until page 3's split at
        // 30000.
        Assert.Equal(1, TimingEngine.PageOffsetAt(gap, 20000));
        Assert.Equal(3, TimingEngine.PageOffsetAt(gap, 31000));

        // Page 2's start falls back to the split before it, 10000. Without any earlier split, the
        // start is 0.
        Assert.Equal(0, TimingEngine.PageStartTime(gap, 0));
        Assert.Equal(10000, TimingEngine.PageStartTime(gap, 2));
        Assert.Equal(0, TimingEngine.PageStartTime(Splits((3, 30000)), 2));
    }

    [Fact]
    public void SetPageStart_pulls_crossing_splits()
    {
        var rec = Splits((1, 10000), (2, 20000), (3, 30000));
        // Moving page 2 to 35000 pushes page 3's split up from 30000 to 35000, so the splits never
        // run backwards in time. Moving page 2 to 5000 then pulls page 1's split down from 10000
        // to 5000.
        TimingEngine.SetPageStart(rec, 2, 35000);
        Assert.Equal(new[] { 10000d, 35000, 35000 }, rec.PageTimings.Select(t => t.TimeMs));
        TimingEngine.SetPageStart(rec, 2, 5000);
        Assert.Equal(new[] { 5000d, 5000, 35000 }, rec.PageTimings.Select(t => t.TimeMs));
    }

    /// <summary>
    /// Page 0 gets three markers: x 0.2 at 1 s and x 0.6 at 2 s on the line at y 0.3, and x 0.1 at
    /// 3 s on y 0.5. Highlights are 0.08 tall.
    /// </summary>
    private static (Song, Recording) Lines()
    {
        var song = new Song { PageCount = 2, HighlightHeight = 0.08 };
        var rec = new Recording();
        TimingEngine.AddMarker(rec, 0, 0.2, 0.3, 1000);
        TimingEngine.AddMarker(rec, 0, 0.6, 0.3, 2000);
        TimingEngine.AddMarker(rec, 0, 0.1, 0.5, 3000);
        return (song, rec);
    }

    [Fact]
    public void Highlight_runs_to_the_next_marker_on_the_line_or_to_the_line_end()
    {
        var (song, rec) = Lines();
        // Nothing is highlighted before the first marker at 1000. At 1500 the span runs from x 0.2
        // to the next marker's 0.6 and is centred on y 0.3, so Y1 is 0.3 − 0.08/2 = 0.26. At 2500
        // the last marker on that line runs to the line end, x 1.
        Assert.Null(TimingEngine.HighlightAt(song, rec, 500));
        var onLine = TimingEngine.HighlightAt(song, rec, 1500)!.Value;
        Assert.Equal((0.2, 0.6), (onLine.X1, onLine.X2));
        Assert.Equal(0.26, onLine.Y1, 6);
        Assert.Equal(1, TimingEngine.HighlightAt(song, rec, 2500)!.Value.X2);
    }

    [Fact]
    public void Taps_interpolate_along_a_line_or_take_the_nearest_marker()
    {
        var (song, rec) = Lines();
        // A tap at x 0.4 beside the 0.3 line lies halfway between 0.2 (1000) and 0.6 (2000),
        // giving 1500. A tap far from any line takes the nearest marker, the one at 3000.
        Assert.Equal(1500, TimingEngine.TimeForTap(song, rec, 0, 0.4, 0.31), 6);
        Assert.Equal(3000, TimingEngine.TimeForTap(song, rec, 0, 0.15, 0.9));
        // Page 1 has no markers, so a tap there falls back to that page's split time.
        rec.PageTimings.Add(new PageTiming { PageOffset = 1, TimeMs = 4000 });
        Assert.Equal(4000, TimingEngine.TimeForTap(song, rec, 1, 0.5, 0.5));
    }

    [Fact]
    public void Visible_pages_and_time_format()
    {
        // With the flag set, page 3 shares a spread with page 2, while page 4, the last of five
        // pages, stands alone; page 9 is clamped to page 4. Without the flag only the page itself
        // is visible, and a book with no pages shows none.
        Assert.Equal(new[] { 4 }, TimingEngine.VisiblePages(4, 5, true));
        Assert.Equal(new[] { 2, 3 }, TimingEngine.VisiblePages(3, 5, true));
        Assert.Equal(new[] { 4 }, TimingEngine.VisiblePages(9, 5, true));
        Assert.Equal(new[] { 1 }, TimingEngine.VisiblePages(1, 5, false));
        Assert.Empty(TimingEngine.VisiblePages(0, 0, true));

        // 65432 ms reads as 1:05 and four tenths. Past an hour, hours replace the tenths, so
        // 3725000 ms reads as 1:02:05. NaN reads as zero.
        Assert.Equal("1:05.4", TimingEngine.FormatTime(65432));
        Assert.Equal("1:02:05", TimingEngine.FormatTime(3725000));
        Assert.Equal("0:00.0", TimingEngine.FormatTime(double.NaN));
    }
}

public class PositionClockTests
{
    [Fact]
    public async Task Clock_runs_at_its_rate_pauses_and_resumes()
    {
        // Each reading is bounded by the times read around it, so a busy machine that holds the
        // test up between two calls cannot fail it.
        var clock = new PositionClock();
        double t0 = MonoClock.NowMs;
        clock.Update(1000, running: true);
        double t1 = MonoClock.NowMs;
        await Task.Delay(200);
        double t2 = MonoClock.NowMs, position = clock.PositionMs, t3 = MonoClock.NowMs;
        Assert.InRange(position, 1000 + t2 - t1, 1000 + t3 - t0);

        // At rate 2 the position gains twice the elapsed wall time, bounded the same way as above.
        clock.Rate = 2;
        t0 = MonoClock.NowMs;
        double before = clock.PositionMs;
        t1 = MonoClock.NowMs;
        await Task.Delay(200);
        (t2, position, t3) = (MonoClock.NowMs, clock.PositionMs, MonoClock.NowMs);
        Assert.InRange(position - before, 2 * (t2 - t1), 2 * (t3 - t0));

        // While paused the reading must not change at all. After resuming, the reading may gain
        // only the time the call took, doubled here because the rate is still 2.
        clock.SetRunning(false);
        double paused = clock.PositionMs;
        await Task.Delay(100);
        Assert.Equal(paused, clock.PositionMs);
        t0 = MonoClock.NowMs;
        clock.SetRunning(true);
        (position, t1) = (clock.PositionMs, MonoClock.NowMs);
        Assert.InRange(position - paused, 0, 2 * (t1 - t0));
    }

    [Fact]
    public void Correct_keeps_the_anchor_within_its_tolerance()
    {
        var clock = new PositionClock();
        // A stopped clock at 5000 ignores a report 40 ms off but takes one 100 ms off, so the
        // default tolerance lies between those two values.
        clock.Update(5000, running: false);
        clock.Correct(5040, running: false);
        Assert.Equal(5000, clock.PositionMs);
        clock.Correct(5100, running: false);
        Assert.Equal(5100, clock.PositionMs);
        // A report within tolerance leaves the position alone but still takes on the running flag.
        clock.Correct(5100, running: true);
        Assert.True(clock.IsRunning);
    }
}
