/*
 * Drives the Library view model against the one running program, so every test begins with Fresh,
 * which points AppServices.Storage at the test FilePicker, empties its queued answers, puts an
 * empty book with no path in the session and shows the Library. A file picker is answered by
 * enqueuing paths before the command that opens it. An in-app dialog is answered by starting the
 * command without awaiting it, waiting for the dialog by title, pressing a button and only then
 * awaiting the command. Because the session, settings and recent list are shared, each test relies
 * on Fresh rather than on what earlier tests left behind.
 */
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TeltaTra.App.Services;
using TeltaTra.App.ViewModels;
using TeltaTra.App.Views;
using TeltaTra.Core.Models;
using Xunit;
using static TeltaTra.Tests.TestApp;

namespace TeltaTra.Tests;

/// <summary>The Library's jobs through its view model, as the program joins them.</summary>
[Collection("App")]
public class LibraryJobsTests
{
    /// <summary>
    /// The null-forgiving operator assumes the headless application has already built the main view
    /// model.
    /// </summary>
    private static MainViewModel Main => AppServices.Main!;
    private static LibraryViewModel Lib => Main.Library;

    /// <summary>An empty, unchanged book with the test's picker in place.</summary>
    private static string Fresh()
    {
        AppServices.Storage = Picker.Provider;
        // Answers left unused by an earlier test would otherwise be handed to this test's first
        // picker call.
        Picker.Opens.Clear();
        Picker.Saves.Clear();
        // A null path makes the next Save go to the picker, which several tests rely on.
        AppServices.Session.Replace(new Book(), null);
        Main.NavigateTo(Lib);
        // Each test writes its PDFs, WAVs and books into a folder of its own.
        return NewFolder();
    }

    /// <summary>A book of one PDF (pages) with a song over all of it that has a recording.</summary>
    private static async Task<(string Dir, Song Song)> BookWithSong(int pages = 3)
    {
        string dir = Fresh();
        Picker.Opens.Enqueue(new[] { TestFiles.Pdf(Path.Combine(dir, "Hymns.pdf"), pages) });
        await Lib.AddPdfCommand.ExecuteAsync(null);
        // Page indexes here are zero-based across the whole book, so 0 is the first page of
        // Hymns.pdf.
        var song = AppServices.Session.Book.AddSongAt(0, "Amazing");
        var rec = new Recording { Name = "Piano", Source = MediaSource.FromFile(TestFiles.Wav(Path.Combine(dir, "piano.wav"), 3)) };
        // These timing and marker values are checked again after a save and reload in
        // Saved_books_open_again_with_their_songs_and_media.
        rec.PageTimings.Add(new PageTiming { PageOffset = 1, TimeMs = 1000 });
        rec.Markers.Add(new TimeMarker { PageOffset = 0, TimeMs = 500, X = 0.2, Y = 0.3 });
        song.Recordings.Add(rec);
        // Without this the book would count as unchanged and the Unsaved changes dialog would not
        // appear.
        AppServices.Session.MarkDirty();
        return (dir, song);
    }

    [AvaloniaFact]
    public async Task New_book_asks_for_a_name()
    {
        Fresh();
        // The command is not awaited yet because it waits on the dialog; awaiting it first would
        // block until Until times out.
        var run = Lib.NewBookCommand.ExecuteAsync(null);
        var prompt = await Dialog("New book");
        // An input of only blanks falls back to the default title "My Songs", as the assertion
        // below checks.
        prompt.InputText = "  ";
        prompt.Press("OK");
        await run;
        Assert.Equal("My Songs", AppServices.Session.Book.Title);

        var before = AppServices.Session.Book;
        run = Lib.NewBookCommand.ExecuteAsync(null);
        (await Dialog("New book")).Press("Cancel");
        await run;
        // Cancel must leave the very same Book instance in the session, not just an equal one.
        Assert.Same(before, AppServices.Session.Book);
    }

    [AvaloniaFact]
    public async Task Add_pdf_renders_thumbnails_and_names_the_book()
    {
        string dir = Fresh();
        Picker.Opens.Enqueue(new[] { TestFiles.Pdf(Path.Combine(dir, "Hymns.pdf"), 3) });
        await Lib.AddPdfCommand.ExecuteAsync(null);

        Assert.Equal(3, Lib.Pages.Count);
        // The book title comes from the first PDF's file name without its extension.
        Assert.Equal("Hymns", AppServices.Session.Book.Title);
        // Thumbnails are still rendering when the command returns, so the test polls for them.
        await Until(() => Lib.Pages.All(p => p.Thumbnail is not null));

        // The file has a .pdf name but no PDF content; the error dialog must leave the document
        // count at one.
        File.WriteAllText(Path.Combine(dir, "notes.pdf"), "not a pdf");
        Picker.Opens.Enqueue(new[] { Path.Combine(dir, "notes.pdf") });
        var run = Lib.AddPdfCommand.ExecuteAsync(null);
        (await Dialog("Could not add PDF")).Press("OK");
        await run;
        Assert.Single(AppServices.Session.Book.Documents);
    }

    [AvaloniaFact]
    public async Task Dropped_files_reach_the_page_under_the_pointer()
    {
        string dir = Fresh();
        // A real window with MainView is needed so the drop goes through the view's own drag
        // handlers.
        var window = new Window { Content = new MainView(), DataContext = Main, Width = 1200, Height = 800 };
        window.Show();
        var view = window.GetVisualDescendants().OfType<LibraryView>().Single();

        Drop(view, TestFiles.Pdf(Path.Combine(dir, "Drop.pdf"), 2));
        await Until(() => Lib.Pages.Count == 2);
        // Flushing queued UI work creates the page cards for the new pages before the visual tree
        // is searched.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        // A recording dropped on a page that no song holds offers a new song there.
        var page = view.GetVisualDescendants().OfType<Control>().First(c => c.DataContext == Lib.Pages[1] && c is TextBlock);
        Drop(page, TestFiles.Wav(Path.Combine(dir, "Take.wav"), 1));
        (await Dialog("New song starting on page 2")).Press("Add song");
        await Until(() => AppServices.Session.Book.Songs.Count == 1 && AppServices.Session.Book.Songs[0].Recordings.Count == 1);
        // StartPage 1 is zero-based page 2, and the title comes from the dropped file name without
        // its extension.
        Assert.Equal(1, AppServices.Session.Book.Songs[0].StartPage);
        Assert.Equal("Take", AppServices.Session.Book.Songs[0].Title);
        window.Close();

        // A DropEvent is raised straight on the target with a single file proxy, at point (1, 1),
        // with no drag gesture before it.
        static void Drop(Interactive target, string path)
        {
            var data = new DataTransfer();
            data.Add(DataTransferItem.CreateFile(FilePicker.File(path)));
            target.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, target, new Point(1, 1), KeyModifiers.None));
        }
    }

    [AvaloniaFact]
    public async Task Pdf_list_moves_keep_songs_on_their_pages_and_remove_takes_its_songs()
    {
        string dir = Fresh();
        // Both files come back from one pick: A fills pages 0–2 and B fills pages 3–4.
        Picker.Opens.Enqueue(new[] { TestFiles.Pdf(Path.Combine(dir, "A.pdf"), 3), TestFiles.Pdf(Path.Combine(dir, "B.pdf"), 2) });
        await Lib.AddPdfCommand.ExecuteAsync(null);
        var book = AppServices.Session.Book;
        // onA starts on A's second page (1) and onB on B's first page (3).
        var onA = book.AddSongAt(1, "On A");
        var onB = book.AddSongAt(3, "On B");
        var b = book.Documents[1];

        // With B moved first, B holds pages 0–1 and A holds 2–4, so onB goes from 3 to 0 and onA
        // from 1 to 3.
        Lib.MoveDocumentUpCommand.Execute(b);
        Assert.Equal(new[] { "B", "A" }, book.Documents.Select(d => d.Name));
        Assert.Equal(0, onB.StartPage);
        Assert.Equal(3, onA.StartPage);

        // Removing B takes onB with it and shifts A back to pages 0–2, so onA goes from 3 to 1 and
        // three pages remain.
        var run = Lib.RemoveDocumentCommand.ExecuteAsync(b);
        (await Dialog("Remove PDF")).Press("Remove");
        await run;
        Assert.Equal(3, Lib.Pages.Count);
        Assert.Equal(new[] { onA }, book.Songs);
        Assert.Equal(1, onA.StartPage);
    }

    [AvaloniaFact]
    public async Task Songs_are_added_moved_renamed_and_removed()
    {
        string dir = Fresh();
        Picker.Opens.Enqueue(new[] { TestFiles.Pdf(Path.Combine(dir, "Set.pdf"), 6) });
        await Lib.AddPdfCommand.ExecuteAsync(null);
        var book = AppServices.Session.Book;

        var run = Lib.AddSongCommand.ExecuteAsync(null);
        var range = await Dialog("Add song");
        range.InputText = "First";
        // The dialog's range is one-based and inclusive, so pages 1 to 3 become StartPage 0 and
        // PageCount 3.
        range.RangeFrom = 1; range.RangeTo = 3;
        range.Press("Add song");
        await run;
        Assert.Equal((0, 3), (book.Songs[0].StartPage, book.Songs[0].PageCount));

        // A range that holds another song's first page is refused and asked again.
        run = Lib.AddSongCommand.ExecuteAsync(null);
        range = await Dialog("Add song");
        // Pages 1 to 6 include page 1, where First starts, so the range is refused and the Add
        // song dialog comes back.
        range.RangeFrom = 1; range.RangeTo = 6;
        range.Press("Add song");
        (await Dialog("Pages already taken")).Press("OK");
        (await Dialog("Add song")).Press("Cancel");
        await run;
        Assert.Single(book.Songs);

        // Pages[4] is page 5; the new song runs to the end of the six-page book, which gives two
        // pages.
        run = Lib.AddSongAtPageCommand.ExecuteAsync(Lib.Pages[4]);
        (await Dialog("New song starting on page 5")).Press("Add song");
        await run;
        var second = book.SongStartingAt(4)!;
        Assert.Equal(2, second.PageCount);

        Lib.SelectedSong = Lib.Songs.First(s => s.Song == second);
        // Page 4 becomes the start and the end stays at page 6, giving three pages; First keeps
        // pages 1–3 because they do not overlap.
        Lib.SetSongStartCommand.Execute(Lib.Pages[3]);
        Assert.Equal((3, 3), (second.StartPage, second.PageCount));
        Assert.Equal(3, book.Songs[0].PageCount);
        Lib.SetSongEndCommand.Execute(Lib.Pages[4]);
        Assert.Equal(2, second.PageCount);

        // A range of 3 to 5 moves the song to StartPage 2 with three pages, and First shrinks from
        // three pages to two so the page it lost is not shared.
        run = Lib.EditSongPagesCommand.ExecuteAsync(null);
        range = await Dialog("Song pages");
        range.RangeFrom = 3; range.RangeTo = 5;
        range.Press("Apply");
        await run;
        Assert.Equal((2, 3), (second.StartPage, second.PageCount));
        Assert.Equal(2, book.Songs[0].PageCount);

        // The page cards of the song show the new name.
        var raised = new List<string?>();
        // Pages[2] is now the second song's first page, so its card has to report the new title.
        Lib.Pages[2].PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        run = Lib.RenameSongCommand.ExecuteAsync(null);
        var prompt = await Dialog("Rename song");
        prompt.InputText = "Second";
        prompt.Press("OK");
        await run;
        Assert.Equal("Second", second.Title);
        Assert.Contains(nameof(PageItemViewModel.SongTitle), raised);

        run = Lib.RemoveSongCommand.ExecuteAsync(null);
        (await Dialog("Remove song")).Press("Remove");
        await run;
        Assert.DoesNotContain(second, book.Songs);
    }

    [AvaloniaFact]
    public async Task Recordings_are_added_renamed_located_and_removed()
    {
        var (dir, song) = await BookWithSong();
        // Recording commands act on SelectedSong and SelectedRecording, so both are set before
        // use.
        Lib.SelectedSong = Lib.Songs.Single();
        Picker.Opens.Enqueue(new[] { TestFiles.Wav(Path.Combine(dir, "Vocals.wav"), 1) });
        await Lib.AddRecordingCommand.ExecuteAsync(null);
        var vocals = song.Recordings.Single(r => r.Name == "Vocals");
        Assert.Same(vocals, Lib.SelectedRecording!.Recording);

        var run = Lib.RenameRecordingCommand.ExecuteAsync(null);
        var prompt = await Dialog("Rename recording");
        prompt.InputText = "Voice";
        prompt.Press("OK");
        await run;
        Assert.Equal("Voice", vocals.Name);

        // The file is moved away behind the program's back; Refresh re-checks it and marks the
        // recording missing.
        File.Move(vocals.Source.Path!, Path.Combine(dir, "moved.wav"));
        Lib.SelectedSong!.Refresh();
        Assert.True(Lib.SelectedRecordingIsMissing);
        Picker.Opens.Enqueue(new[] { Path.Combine(dir, "moved.wav") });
        await Lib.LocateRecordingCommand.ExecuteAsync(null);
        Assert.False(Lib.SelectedRecording!.IsMissing);
        // Locating a file that does not exist shows an error and leaves the recording pointing at
        // moved.wav.
        Picker.Opens.Enqueue(new[] { Path.Combine(dir, "gone.wav") });
        run = Lib.LocateRecordingCommand.ExecuteAsync(null);
        (await Dialog("Could not locate recording")).Press("OK");
        await run;
        Assert.False(Lib.SelectedRecording!.IsMissing);

        run = Lib.RemoveRecordingCommand.ExecuteAsync(null);
        (await Dialog("Remove recording")).Press("Remove");
        await run;
        Assert.DoesNotContain(vocals, song.Recordings);
    }

    [AvaloniaFact]
    public async Task Recording_from_a_web_address_is_probed_first()
    {
        await BookWithSong();
        Lib.SelectedSong = Lib.Songs.Single();
        // A random port in 47800–47899 makes a clash with another run less likely.
        int port = 47800 + Random.Shared.Next(100);
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // The server answers paths ending in .html as text/html and every other path as audio/wav,
        // each with 2000 zero bytes, and sends headers only for HEAD; the loop ends when
        // GetContextAsync throws after Stop.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await server.GetContextAsync(); } catch { return; }
                bool page = ctx.Request.Url!.AbsolutePath.EndsWith(".html");
                ctx.Response.ContentType = page ? "text/html" : "audio/wav";
                byte[] body = new byte[2000];
                ctx.Response.ContentLength64 = body.Length;
                if (ctx.Request.HttpMethod != "HEAD") await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });

        // Returns null when the recording is added, or the message of the Not an audio file dialog
        // after pressing OK, waiting for whichever of the two comes first.
        async Task<string?> Add(string url)
        {
            var run = Lib.AddRecordingUrlCommand.ExecuteAsync(null);
            var prompt = await Dialog("Add recording from a web address");
            prompt.InputText = url;
            prompt.Press("OK");
            await Until(() => run.IsCompleted || AppServices.Dialogs.Current?.Title == "Not an audio file");
            string? problem = null;
            if (!run.IsCompleted)
            {
                var message = await Dialog("Not an audio file");
                problem = message.Message;
                message.Press("OK");
            }
            await run;
            return problem;
        }

        Assert.Null(await Add($"http://127.0.0.1:{port}/media/take.wav"));
        var rec = Lib.SelectedSong!.Song.Recordings.Last();
        // Url kind with the file name taken from the last segment of the address path.
        Assert.Equal((MediaSourceKind.Url, "take.wav"), (rec.Source.Kind, rec.Source.FileName));
        Assert.Contains("web page", await Add($"http://127.0.0.1:{port}/share.html"));
        Assert.Contains("http://", await Add("ftp://127.0.0.1/take.wav"));
        // The test relies on nothing answering on loopback port 9, so the probe fails.
        Assert.Contains("could not be reached", await Add("http://127.0.0.1:9/take.wav"));
        server.Stop();
    }

    [AvaloniaFact]
    public async Task Saved_books_open_again_with_their_songs_and_media()
    {
        var (dir, song) = await BookWithSong();
        string embedded = Path.Combine(dir, "With media.pmbook");
        Picker.Saves.Enqueue(embedded);
        // The session has no path after Fresh, so the queued save path is used even though the
        // picker is not forced.
        Assert.True(await Lib.SaveAsync(embedMedia: true, forcePicker: false));
        Assert.False(AppServices.Session.IsDirty);
        Assert.Equal(embedded, AppServices.Session.BookPath);

        // Reloading from disk checks that ids, titles, page timings and markers survive, and that
        // embedded media are unpacked under CacheDir.
        await Lib.LoadBookFromPathAsync(embedded);
        var back = AppServices.Session.Book.Songs.Single();
        var rec = back.Recordings.Single();
        Assert.Equal((song.Id, song.Title, song.PageCount), (back.Id, back.Title, back.PageCount));
        Assert.Equal(1000, rec.PageTimings.Single(t => t.PageOffset == 1).TimeMs);
        Assert.Equal((0.2, 0.3, 500d), (rec.Markers[0].X, rec.Markers[0].Y, rec.Markers[0].TimeMs));
        Assert.Equal(MediaSourceKind.Embedded, rec.Source.Kind);
        Assert.StartsWith(AppServices.Platform.CacheDir, rec.Source.ResolvedPath);
        Assert.True(AppServices.Session.Book.Documents[0].Source.IsResolved);

        // Save as, links only: the files are found again where they are.
        string links = Path.Combine(dir, "Links.pmbook");
        await BookWithSong();
        Picker.Saves.Enqueue(links);
        await Lib.SaveLinksAsCommand.ExecuteAsync(null);
        await Lib.LoadBookFromPathAsync(links);
        var linked = AppServices.Session.Book.Songs.Single().Recordings.Single().Source;
        Assert.Equal(MediaSourceKind.File, linked.Kind);
        Assert.True(linked.IsResolved);
        // The links-only book holds no media bytes, so it is smaller than the embedded one.
        Assert.True(new FileInfo(links).Length < new FileInfo(embedded).Length);

        // A picked file with no local path keeps no path in the session: the next Save asks again.
        Picker.Saves.Enqueue("content://picker/Remote.pmbook");
        await Lib.SaveLinksAsCommand.ExecuteAsync(null);
        Assert.False(AppServices.Session.IsDirty);
        Assert.Null(AppServices.Session.BookPath);
    }

    [AvaloniaFact]
    public async Task Books_open_from_the_picker_the_recent_list_and_at_start()
    {
        var (dir, _) = await BookWithSong();
        string path = Path.Combine(dir, "Recent.pmbook");
        Picker.Saves.Enqueue(path);
        await Lib.SaveEmbeddedCommand.ExecuteAsync(null);
        // The book id is how the test recognises this book after each reopen.
        string id = AppServices.Session.Book.Id;

        Fresh();
        Picker.Opens.Enqueue(new[] { path });
        await Lib.OpenBookCommand.ExecuteAsync(null);
        Assert.Equal(id, AppServices.Session.Book.Id);
        Assert.Equal(path, Lib.RecentBooks[0].Path);

        Fresh();
        // OpenCommand is not awaited here, so the test polls for the opened book.
        Lib.RecentBooks[0].OpenCommand.Execute(null);
        await Until(() => AppServices.Session.Book.Id == id);

        // The last book is reopened at start, and a book given as the first argument wins.
        Fresh();
        // With no startup file, StartupAsync reopens the last book opened, which is now
        // Recent.pmbook rather than the settings' GoneBook.
        await Main.StartupAsync();
        Assert.Equal(id, AppServices.Session.Book.Id);
        string other = Path.Combine(dir, "Other.pmbook");
        File.Copy(path, other);
        Fresh();
        App.App.StartupFile = other;
        await Main.StartupAsync();
        // StartupFile is static and shared, so it is cleared before any later test starts up.
        App.App.StartupFile = null;
        Assert.Equal(other, AppServices.Session.BookPath);

        // A vanished file leaves the recent list with a message.
        File.Delete(path);
        Lib.RefreshRecent();
        var item = Lib.RecentBooks.First(r => r.Path == path);
        // Opening a deleted recent book shows File not found and drops the entry from both the
        // list and the settings.
        item.OpenCommand.Execute(null);
        (await Dialog("File not found")).Press("OK");
        await Until(() => Lib.RecentBooks.All(r => r.Path != path));
        Assert.DoesNotContain(path, AppServices.Settings.RecentBooks);
    }

    [AvaloniaFact]
    public async Task Unsaved_changes_are_asked_about_before_new_and_open()
    {
        var (dir, _) = await BookWithSong();
        var dirty = AppServices.Session.Book;

        var run = Lib.NewBookCommand.ExecuteAsync(null);
        (await Dialog("Unsaved changes")).Press("Cancel");
        await run;
        Assert.Same(dirty, AppServices.Session.Book);

        run = Lib.OpenBookCommand.ExecuteAsync(null);
        (await Dialog("Unsaved changes")).Press("Discard");
        // After Discard, the picker has nothing queued and returns no file, so the dirty book
        // stays.
        await run;     // the picker is cancelled
        Assert.Same(dirty, AppServices.Session.Book);

        Picker.Saves.Enqueue(Path.Combine(dir, "Kept.pmbook"));
        run = Lib.NewBookCommand.ExecuteAsync(null);
        (await Dialog("Unsaved changes")).Press("Save");
        (await Dialog("New book")).Press("OK");
        await run;
        Assert.True(File.Exists(Path.Combine(dir, "Kept.pmbook")));
        Assert.Equal("My Songs", AppServices.Session.Book.Title);
    }
}
