/*
 * Shows a book as three observable lists (PDF documents, all pages laid end to end, and songs) and
 * guides the user through setting it up: add PDFs, mark each song's page range, attach recordings,
 * then time the page turns. Commands change the shared session's Book directly and then call
 * Session.MarkDirty. Changes come back in through two session events: BookChanged runs
 * RefreshItems, which rebuilds only what differs, and BookReplaced runs a full Rebuild. Selecting
 * a page, a song or a recording also updates the other two. Opening, saving through BookPackage,
 * the recent-books list and drag-and-drop imports also live here.
 */
using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeltaTra.App.Services;
using TeltaTra.Core.Models;
using TeltaTra.Core.Packaging;

namespace TeltaTra.App.ViewModels;

/// <summary>The book view: define the songs, then add recordings to them.</summary>
public sealed partial class LibraryViewModel : ViewModelBase, IActivatable
{
    /// <summary>
    /// Every member reaches the book through this property, and the constructor subscribes to this
    /// same session's events.
    /// </summary>
    public BookSession Session => AppServices.Session;

    /// <summary>
    /// One item per page of every PDF, in document order. GlobalIndex is the page's position in
    /// that combined sequence, and only Rebuild creates these items.
    /// </summary>
    public ObservableCollection<PageItemViewModel> Pages { get; } = new();
    /// <summary>
    /// Mirrors book.SongsInPageOrder with one wrapper per Song. RefreshItems matches wrappers to
    /// songs by reference and by position.
    /// </summary>
    public ObservableCollection<SongItemViewModel> Songs { get; } = new();
    /// <summary>
    /// Holds the book's own PdfDocumentRef objects, so RefreshItems can use SequenceEqual to spot a
    /// PDF that was added, removed or moved.
    /// </summary>
    public ObservableCollection<PdfDocumentRef> Documents { get; } = new();

    /// <summary>
    /// The generated properties raise change notifications and call the partial OnSelected…Changed
    /// hooks below, which keep the three selections consistent.
    /// </summary>
    [ObservableProperty] private SongItemViewModel? _selectedSong;
    [ObservableProperty] private RecordingItemViewModel? _selectedRecording;
    [ObservableProperty] private PageItemViewModel? _selectedPage;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty]
    private string _busyText = "";

    /// <summary>
    /// Cancels the thumbnail pass in progress when a new one starts, so only the latest pass writes
    /// bitmaps.
    /// </summary>
    private CancellationTokenSource? _thumbCts;

    /// <summary>Did the last save embed the media?</summary>
    public bool LastSaveEmbedded { get; private set; } = true;

    /// <summary>
    /// Filled from the settings' recent list by RefreshRecent, which the constructor and every load
    /// or save that reaches disk call.
    /// </summary>
    public ObservableCollection<RecentBookItem> RecentBooks { get; } = new();

    public LibraryViewModel()
    {
        // Replacing the book needs a full rebuild, including new thumbnails. An in-place change
        // goes through the lighter RefreshItems.
        Session.BookReplaced += Rebuild;
        Session.BookChanged += RefreshItems;
        // The remembered books are listed from the start, even when the last one does not reopen.
        RefreshRecent();
    }

    /// <summary>
    /// Resyncs when the view becomes active, so the lists match whatever happened to the book while
    /// it was inactive. Deactivating needs no cleanup.
    /// </summary>
    public void Activate() => RefreshItems();
    public void Deactivate() { }

    public string BookTitle
    {
        get => Session.Book.Title;
        // Returning early on an equal value keeps a rebind of the same title from marking the book
        // dirty.
        set
        {
            if (Session.Book.Title == value) return;
            Session.Book.Title = value;
            OnPropertyChanged(nameof(BookTitle));
            Session.MarkDirty();
        }
    }

    // ---- derived state ------------------------------------------------

    public bool HasPages => Pages.Count > 0;
    /// <summary>
    /// None of these derived values notify on their own. NotifyFlow raises all of them after any
    /// resync.
    /// </summary>
    public bool HasSongs => Songs.Count > 0;
    public bool HasSelectedSong => SelectedSong is not null;
    public bool HasSelectedRecording => SelectedRecording is not null;
    public bool SelectedSongHasRecordings => SelectedSong?.HasRecordings == true;
    public bool SelectedRecordingIsMissing => SelectedRecording?.IsMissing == true;

    /// <summary>
    /// Depends on IsInSong, which only ApplySongsToPages sets, so it is valid after a resync.
    /// </summary>
    public int UnassignedPageCount => Pages.Count(p => !p.IsInSong);

    public string PageCountText => Pages.Count == 0
        ? "No PDF yet."
        : $"{Pages.Count} pages in {Documents.Count} PDF file(s)";

    // ---- progress / step state ---------------------------------------

    public bool Step1Done => Pages.Count > 0;
    /// <summary>
    /// A step's flag depends only on its own data. A later step can read as done while an earlier
    /// one is still current, for example songs existing with no pages.
    /// </summary>
    public bool Step2Done => Songs.Count > 0;
    public bool Step3Done => Songs.Any(s => s.HasRecordings);
    /// <summary>
    /// Only songs that have recordings must be timed. With A recorded and timed and B without
    /// recordings, the step is done. With no recorded songs at all, it is not.
    /// </summary>
    public bool Step4Done => Step3Done && Songs.Where(s => s.HasRecordings).All(s => s.IsTimed);

    /// <summary>1 = add the PDF, 2 = identify songs, 3 = link recordings, 4 = page timing, 5 = play.</summary>
    public int CurrentStep =>
        !Step1Done ? 1 :
        !Step2Done ? 2 :
        !Step3Done ? 3 :
        !Step4Done ? 4 : 5;

    /// <summary>
    /// These four flags pick the hint panel to show. Step 5 has no flag because it means everything
    /// is done.
    /// </summary>
    public bool IsStep1 => CurrentStep == 1;
    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;
    public bool IsStep4 => CurrentStep == 4;

    /// <summary>
    /// 2 = done, 1 = current, 0 = not reached. Done is checked first. Example: pages and songs but
    /// no recordings give 2, 2, 1, 0 for steps 1 to 4.
    /// </summary>
    public int Step1State => Step1Done ? 2 : (CurrentStep == 1 ? 1 : 0);
    public int Step2State => Step2Done ? 2 : (CurrentStep == 2 ? 1 : 0);
    public int Step3State => Step3Done ? 2 : (CurrentStep == 3 ? 1 : 0);
    public int Step4State => Step4Done ? 2 : (CurrentStep == 4 ? 1 : 0);

    /// <summary>
    /// The default branch is step 5. There the hint mentions unassigned pages only when some
    /// remain.
    /// </summary>
    public string StepHint => CurrentStep switch
    {
        1 => "Step 1 of 4 · Add the PDF that holds your sheet music. Press “Add PDF…” or drop a PDF file here.",
        2 => "Step 2 of 4 · Tell TeltaTra which pages make up each song: press “Add song” and enter the title and the first and last page. Repeat for every song in the PDF. Pages that belong to no song cannot be played.",
        3 => "Step 3 of 4 · Add the recordings: select a song, then press “Add MP3…” or drop an MP3 file onto the song.",
        4 => "Step 4 of 4 · Set the page turns: select a song and press “Edit timing…”. When that is done, press ▶ Play.",
        _ => UnassignedPageCount > 0
            ? $"Ready to play. {UnassignedPageCount} page(s) are not part of any song yet – add a song for them if they are needed."
            : "Ready to play. You can add more recordings, refine the timing, or save the book.",
    };

    /// <summary>
    /// Any nonzero count takes the second branch, which again varies only by whether unassigned
    /// pages remain.
    /// </summary>
    public string SongsHelpText => Songs.Count switch
    {
        0 => "No songs yet. Each song is a range of pages; press “Add song” to define the first one.",
        _ => UnassignedPageCount > 0
            ? $"{UnassignedPageCount} page(s) do not belong to a song yet. Select a song to play it, rename it, change its pages, or add recordings."
            : "Select a song to play it, rename it, change its pages, or add recordings.",
    };

    public bool HasSelectedPage => SelectedPage is not null;

    /// <summary>
    /// Empty when nothing is selected. Otherwise it names the page and the song that owns it, if
    /// any.
    /// </summary>
    public string SelectedPageInfo => SelectedPage is null
        ? ""
        : SelectedPage.Song is null
            ? $"Page {SelectedPage.PageNumber} · not in a song"
            : $"Page {SelectedPage.PageNumber} · “{SelectedPage.Song.Title}”";

    /// <summary>A new song can start on the chosen page only if no song starts there yet.</summary>
    public bool CanStartSongAtSelectedPage =>
        SelectedPage is not null && Session.Book.SongStartingAt(SelectedPage.GlobalIndex) is null;

    /// <summary>The selected song's first page can move to the chosen page.</summary>
    public bool CanSetSelectedSongStart =>
        SelectedSong is not null && SelectedPage is not null &&
        SelectedPage.GlobalIndex != SelectedSong.Song.StartPage;

    /// <summary>The selected song's last page can move to the chosen page.</summary>
    public bool CanSetSelectedSongEnd =>
        SelectedSong is not null && SelectedPage is not null &&
        SelectedPage.GlobalIndex >= SelectedSong.Song.StartPage &&
        SelectedPage.GlobalIndex != SelectedSong.Song.EndPage;

    /// <summary>
    /// Both texts use the wrapper's title, so they are re-raised through NotifyPageToolbar whenever
    /// the selected song changes.
    /// </summary>
    public string SetStartText => SelectedSong is null ? "" : $"“{SelectedSong.Title}” starts here";
    public string SetEndText => SelectedSong is null ? "" : $"“{SelectedSong.Title}” ends here";

    // ---- selection ------------------------------------------------------

    partial void OnSelectedSongChanged(SongItemViewModel? value)
    {
        // HasSelectedSong and SelectedSongHasRecordings are computed, so they must be raised here
        // by hand.
        OnPropertyChanged(nameof(HasSelectedSong));
        OnPropertyChanged(nameof(SelectedSongHasRecordings));
        // Highlights exactly the pages inside the new song's range. A null selection clears every
        // highlight.
        foreach (var p in Pages) p.IsSelectedSong = value is not null && value.Song.ContainsPage(p.GlobalIndex);
        // The current recording survives only if it belongs to the new song. Otherwise the song's
        // first recording is taken, or null when it has none. A null song leaves the recording as
        // it was.
        if (value is not null && (SelectedRecording is null || !ReferenceEquals(SelectedRecording.Owner, value)))
            SelectedRecording = value.Recordings.FirstOrDefault();
        NotifyPageToolbar();
    }

    partial void OnSelectedRecordingChanged(RecordingItemViewModel? value)
    {
        // Computed flags that depend on the recording are raised here.
        OnPropertyChanged(nameof(HasSelectedRecording));
        OnPropertyChanged(nameof(SelectedRecordingIsMissing));
        // Selecting another song's recording switches to that song. OnSelectedSongChanged then
        // sees a matching owner and keeps this recording, so the two hooks do not loop.
        if (value is not null && !ReferenceEquals(SelectedSong, value.Owner)) SelectedSong = value.Owner;
    }

    /// <summary>
    /// A page outside any song leaves the song selection as it was.
    /// </summary>
    partial void OnSelectedPageChanged(PageItemViewModel? value)
    {
        // Selecting a page also selects its song.
        if (value?.Song is { } song)
        {
            // The wrapper is found by reference to the model song, because page items hold the
            // Song, not its wrapper.
            var item = Songs.FirstOrDefault(s => ReferenceEquals(s.Song, song));
            if (item is not null && !ReferenceEquals(item, SelectedSong)) SelectedSong = item;
        }
        // Runs in both branches, because the toolbar state depends on the page even when the song
        // stays the same.
        NotifyPageToolbar();
    }

    /// <summary>
    /// The page-toolbar properties depend on both SelectedPage and SelectedSong, so both selection
    /// hooks and NotifyFlow call this.
    /// </summary>
    private void NotifyPageToolbar()
    {
        OnPropertyChanged(nameof(HasSelectedPage));
        OnPropertyChanged(nameof(SelectedPageInfo));
        OnPropertyChanged(nameof(CanStartSongAtSelectedPage));
        OnPropertyChanged(nameof(CanSetSelectedSongStart));
        OnPropertyChanged(nameof(CanSetSelectedSongEnd));
        OnPropertyChanged(nameof(SetStartText));
        OnPropertyChanged(nameof(SetEndText));
    }

    /// <summary>
    /// Raises every property derived from collection contents. Call it after any change to Pages,
    /// Songs or Documents.
    /// </summary>
    private void NotifyFlow()
    {
        OnPropertyChanged(nameof(HasPages));
        OnPropertyChanged(nameof(HasSongs));
        OnPropertyChanged(nameof(PageCountText));
        OnPropertyChanged(nameof(UnassignedPageCount));
        OnPropertyChanged(nameof(Step1Done));
        OnPropertyChanged(nameof(Step2Done));
        OnPropertyChanged(nameof(Step3Done));
        OnPropertyChanged(nameof(Step4Done));
        OnPropertyChanged(nameof(CurrentStep));
        OnPropertyChanged(nameof(IsStep1));
        OnPropertyChanged(nameof(IsStep2));
        OnPropertyChanged(nameof(IsStep3));
        OnPropertyChanged(nameof(IsStep4));
        OnPropertyChanged(nameof(Step1State));
        OnPropertyChanged(nameof(Step2State));
        OnPropertyChanged(nameof(Step3State));
        OnPropertyChanged(nameof(Step4State));
        OnPropertyChanged(nameof(StepHint));
        OnPropertyChanged(nameof(SongsHelpText));
        OnPropertyChanged(nameof(SelectedSongHasRecordings));
        OnPropertyChanged(nameof(SelectedRecordingIsMissing));
        NotifyPageToolbar();
    }

    // ---- sync from the model ---------------------------------------

    private void Rebuild()
    {
        // The title is read from the book, so a replaced book needs this raised.
        OnPropertyChanged(nameof(BookTitle));
        Book book = Session.Book;
        // Ids are kept because every wrapper is recreated below. The selection is restored by Id
        // and falls back to the first song.
        string? keepSongId = SelectedSong?.Song.Id;
        string? keepRecId = SelectedRecording?.Recording.Id;

        Documents.Clear();
        foreach (var d in book.Documents) Documents.Add(d);

        Songs.Clear();
        foreach (var s in book.SongsInPageOrder) Songs.Add(new SongItemViewModel(s));

        // The page selection is cleared before its item is removed, so SelectedPage never points
        // at a page that is gone.
        SelectedPage = null;
        Pages.Clear();
        // The index runs on across documents. PDFs of 3 and 2 pages give GlobalIndex 0–4, and the
        // second PDF's pages 3 and 4 have PageInDocument 0 and 1.
        int index = 0;
        foreach (var doc in book.Documents)
            for (int p = 0; p < doc.PageCount; p++)
                Pages.Add(new PageItemViewModel { GlobalIndex = index++, DocumentName = doc.Name, PageInDocument = p });
        // Runs before the selection is restored. The assignment below fires OnSelectedSongChanged,
        // which recomputes IsSelectedSong against the new wrapper.
        ApplySongsToPages();

        SelectedSong = Songs.FirstOrDefault(s => s.Song.Id == keepSongId) ?? Songs.FirstOrDefault();
        SelectedRecording = SelectedSong?.Recordings.FirstOrDefault(r => r.Recording.Id == keepRecId)
                            ?? SelectedSong?.Recordings.FirstOrDefault();
        NotifyFlow();
        // Not awaited. The pass runs in the background and is cancelled by the next Rebuild.
        LoadThumbnailsAsync();
    }

    private void RefreshItems()
    {
        Book book = Session.Book;
        OnPropertyChanged(nameof(BookTitle));

        // A different set or order of PDFs, or a different total page count, invalidates the page
        // items, so a full Rebuild, including thumbnails, replaces this pass.
        bool topologyChanged =
            Documents.Count != book.Documents.Count ||
            !Documents.SequenceEqual(book.Documents) ||
            Pages.Count != book.TotalPages;
        if (topologyChanged) { Rebuild(); return; }

        // Songs added, removed or renamed.
        var desired = book.SongsInPageOrder.ToList();
        // Compared position by position, by reference. A new, removed or reordered song counts as
        // a change. A renamed song is the same object and does not.
        bool songsChanged = Songs.Count != desired.Count || Songs.Where((s, i) => !ReferenceEquals(s.Song, desired[i])).Any();
        if (songsChanged)
        {
            // As in Rebuild, selection is carried across the rebuilt wrappers by Id.
            string? keepSongId = SelectedSong?.Song.Id;
            string? keepRecId = SelectedRecording?.Recording.Id;
            Songs.Clear();
            foreach (var s in desired) Songs.Add(new SongItemViewModel(s));
            SelectedSong = Songs.FirstOrDefault(s => s.Song.Id == keepSongId) ?? Songs.FirstOrDefault();
            SelectedRecording = SelectedSong?.Recordings.FirstOrDefault(r => r.Recording.Id == keepRecId)
                                ?? SelectedSong?.Recordings.FirstOrDefault();
        }
        else
        {
            // The song list is unchanged, so only each song's recording list is checked the same
            // way, and wrappers are rebuilt just for the songs that differ.
            foreach (var s in Songs)
            {
                if (s.Recordings.Count != s.Song.Recordings.Count ||
                    s.Recordings.Where((r, i) => !ReferenceEquals(r.Recording, s.Song.Recordings[i])).Any())
                {
                    string? keepRecId = SelectedRecording?.Recording.Id;
                    s.Recordings.Clear();
                    foreach (var r in s.Song.Recordings) s.Recordings.Add(new RecordingItemViewModel(r, s));
                    // Only the selected song's recording selection needs restoring. Other songs'
                    // rebuilt lists have no selection.
                    if (ReferenceEquals(SelectedSong, s))
                        SelectedRecording = s.Recordings.FirstOrDefault(r => r.Recording.Id == keepRecId) ?? s.Recordings.FirstOrDefault();
                }
                // Lets the wrapper re-raise its own values, such as title and timing state, that
                // may have changed on the same Song object.
                s.Refresh();
            }
        }
        // Both branches end here, so page ownership and flow state are refreshed after any song or
        // recording edit.
        ApplySongsToPages();
        NotifyFlow();
    }

    private void ApplySongsToPages()
    {
        Book book = Session.Book;
        foreach (var p in Pages)
        {
            // The song that owns this page, or null. IsInSong, IsSongStart and the highlight all
            // come from that one lookup.
            var song = book.SongAtPage(p.GlobalIndex);
            p.Song = song;
            p.IsInSong = song is not null;
            p.IsSongStart = song is not null && song.StartPage == p.GlobalIndex;
            p.IsSelectedSong = SelectedSong is not null && SelectedSong.Song.ContainsPage(p.GlobalIndex);
            // The same Song after a rename raises nothing by itself.
            p.Refresh();
        }
    }

    private async Task LoadThumbnailsAsync()
    {
        // Cancels the previous pass. The local cts is the one this loop checks, because the field
        // is replaced by any later pass.
        _thumbCts?.Cancel();
        var cts = _thumbCts = new CancellationTokenSource();
        Book book = Session.Book;
        // Walks a snapshot, because a later Rebuild can clear Pages while this loop is awaiting a
        // render.
        foreach (var page in Pages.ToList())
        {
            if (cts.IsCancellationRequested) return;
            try
            {
                // Pages render one at a time at 200×280, each with the pass's token.
                var bmp = await AppServices.Pages.RenderAsync(book, page.GlobalIndex, 200, 280, cts.Token);
                // A bitmap that arrives after cancellation is dropped, so a stale pass never
                // overwrites a newer one's page.
                if (!cts.IsCancellationRequested) page.Thumbnail = bmp;
            }
            catch (OperationCanceledException) { return; }
            catch { /* a page that cannot render keeps its placeholder */ }
        }
    }

    // ---- books ------------------------------------------------------

    [RelayCommand]
    private async Task NewBookAsync()
    {
        // Nothing happens unless the user accepts losing unsaved changes.
        if (!await AppServices.Main.ConfirmDiscardChangesAsync()) return;
        var name = await AppServices.Dialogs.PromptAsync("New book",
            "Name for the new book (for example the date of the service or the set list):", "My Songs");
        // A null answer means the prompt was cancelled. An empty or blank name falls back to "My
        // Songs" below.
        if (name is null) return;
        // The rendered-page cache is cleared before the session switches to the new, empty book.
        // No file path is passed with it.
        AppServices.Pages.ClearCache();
        Session.Replace(new Book { Title = string.IsNullOrWhiteSpace(name) ? "My Songs" : name.Trim() }, null);
    }

    [RelayCommand]
    private async Task OpenBookAsync()
    {
        if (!await AppServices.Main.ConfirmDiscardChangesAsync()) return;
        // A single file is picked. An empty selection ends the command.
        var files = await FileImporter.PickAsync("Open book", false, FileImporter.BookType);
        var file = files.FirstOrDefault();
        if (file is null) return;
        try
        {
            IsBusy = true; BusyText = "Opening book…";
            // The picked file is turned into a local path first, since the loader below takes a
            // path.
            string path = await FileImporter.ToLocalPathAsync(file);
            await LoadBookFromPathAsync(path);
        }
        catch (Exception ex)
        {
            // Any failure, from copying or from loading, is shown with its message. The finally
            // block clears the busy state either way.
            await AppServices.Dialogs.MessageAsync("Could not open book", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Loads a book file from disk. Invalid files throw with a user-readable message.</summary>
    public async Task LoadBookFromPathAsync(string path)
    {
        // Media is resolved against the platform cache folder. Invalid packages throw, and the
        // callers show that message.
        Book book = await BookPackage.LoadAsync(path, AppServices.Platform.CacheDir);
        // Take the page count from the PDF itself where it can be read.
        foreach (var doc in book.Documents)
            if (doc.Source.IsResolved)
            {
                try
                {
                    // The PDF's own page count replaces the stored one only when it is positive. A
                    // failed read keeps the stored count.
                    int n = AppServices.Pages.GetPageCount(doc.Source.ResolvedPath!);
                    if (n > 0) doc.PageCount = n;
                }
                catch { }
            }
        // Songs are normalized after the page counts may have changed, before the book reaches the
        // session.
        book.NormalizeSongs();
        AppServices.Pages.ClearCache();
        // The session takes the book and its path. Then the path goes to the front of the recent
        // list and the list view is refreshed.
        Session.Replace(book, path);
        AppServices.Settings.AddRecent(path);
        RefreshRecent();
        // Not awaited. The announcement runs on while the status is set.
        AppServices.Lan.AnnounceAsync();
        // URL sources are left out of this count, so only local media files that cannot be found
        // are reported.
        int missing = book.AllMediaSources().Count(s => !s.IsResolved && s.Kind != MediaSourceKind.Url);
        AppServices.Main?.SetStatus(missing > 0
            ? $"Opened {book.Title}. {missing} media file(s) could not be found."
            : $"Opened {book.Title}.");
    }

    public bool HasRecent => RecentBooks.Count > 0;

    public void RefreshRecent()
    {
        RecentBooks.Clear();
        // Each item carries OpenRecentCommand, which it runs with its own path.
        foreach (var p in AppServices.Settings.RecentBooks)
            RecentBooks.Add(new RecentBookItem(p, OpenRecentCommand));
        OnPropertyChanged(nameof(HasRecent));
    }

    [RelayCommand]
    private async Task OpenRecentAsync(string path)
    {
        // An empty path does nothing. A path that no longer exists is reported and dropped from
        // the recent list instead of being opened.
        if (string.IsNullOrEmpty(path)) return;
        if (!File.Exists(path))
        {
            await AppServices.Dialogs.MessageAsync("File not found",
                path + "\n\nThe book was moved or deleted. It is removed from the recent list.");
            AppServices.Settings.RemoveRecent(path);
            RefreshRecent();
            return;
        }
        // Reopening the current book is skipped only when it has no unsaved changes. With changes,
        // the user is asked and the file is reloaded from disk.
        if (string.Equals(path, Session.BookPath, StringComparison.OrdinalIgnoreCase) && !Session.IsDirty) return;
        if (!await AppServices.Main.ConfirmDiscardChangesAsync()) return;
        try
        {
            IsBusy = true; BusyText = "Opening book…";
            await LoadBookFromPathAsync(path);
        }
        catch (Exception ex)
        {
            await AppServices.Dialogs.MessageAsync("Could not open book", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---- save --------------------------------------------------------

    [RelayCommand]
    private Task SaveEmbeddedAsync() => SaveAsync(embedMedia: true, forcePicker: false);
    /// <summary>
    /// Four commands cover the combinations of embedding media or saving links only, and of reusing
    /// the current path or always asking for one.
    /// </summary>
    [RelayCommand]
    private Task SaveLinksAsync() => SaveAsync(embedMedia: false, forcePicker: false);
    [RelayCommand]
    private Task SaveEmbeddedAsAsync() => SaveAsync(embedMedia: true, forcePicker: true);
    [RelayCommand]
    private Task SaveLinksAsAsync() => SaveAsync(embedMedia: false, forcePicker: true);

    public async Task<bool> SaveAsync(bool embedMedia, bool forcePicker)
    {
        Book book = Session.Book;
        // Only a book with neither PDFs nor songs is refused. A book with songs but no PDF can
        // still be saved.
        if (book.Documents.Count == 0 && book.Songs.Count == 0)
        {
            await AppServices.Dialogs.MessageAsync("Nothing to save", "Add a PDF first.");
            return false;
        }

        // Forcing the picker, or having no current path, sends the save through the file picker.
        string? targetPath = forcePicker ? null : Session.BookPath;
        IStorageFile? pickedFile = null;
        if (targetPath is null)
        {
            // The book title, passed through Sanitize, plus the .pmbook extension, is only the
            // suggested name. The user can change it.
            string suggested = BookPackage.Sanitize(book.Title) + ".pmbook";
            pickedFile = await FileImporter.PickSaveAsync(embedMedia ? "Save book with media" : "Save book (links only)",
                suggested, FileImporter.BookType);
            if (pickedFile is null) return false;
            // Null when the picked file has no local path. The save then goes through a temporary
            // file below.
            targetPath = pickedFile.TryGetLocalPath();
            // The save folder is remembered only for picks with a local path.
            if (!string.IsNullOrEmpty(targetPath)) AppServices.Settings.RememberSaveFolder(targetPath);
        }

        if (embedMedia)
        {
            // URL sources are downloaded into the cache first. A failed download is ignored here
            // and counted as missing just below.
            var unresolved = book.AllMediaSources().Where(s => !s.IsResolved).ToList();
            foreach (var src in unresolved.Where(s => s.Kind == MediaSourceKind.Url))
            {
                try { await MediaResolver.EnsureResolvedAsync(src, AppServices.Platform.CacheDir); } catch { }
            }
            // Counts every source still unresolved, URLs included. Example: with one lost local
            // file and one URL that downloaded, missing is 1 and the user must confirm.
            int missing = book.AllMediaSources().Count(s => !s.IsResolved);
            if (missing > 0 && !await AppServices.Dialogs.ConfirmAsync("Missing media",
                $"{missing} file(s) are not available and will be saved as links only. Continue?", "Yes", "No"))
                return false;
        }

        // The progress dialog is disposed when the method leaves, whatever the result.
        using var progress = AppServices.Dialogs.Progress("Saving", embedMedia ? "Packaging media…" : "Writing book…");
        try
        {
            // Progress<T> runs this callback on the context that created it. An item named "done"
            // shows "Finishing…" instead of "Adding …".
            var report = new Progress<(string item, double value)>(p =>
            {
                progress.Report(p.value);
                progress.SetMessage(p.item == "done" ? "Finishing…" : "Adding " + p.item);
            });
            if (!string.IsNullOrEmpty(targetPath))
            {
                await BookPackage.SaveAsync(book, targetPath, embedMedia, report, tempDir: AppServices.TempDir);
            }
            else
            {
                // The picked file has no local path, so build locally and stream it to the chosen location.
                string temp = Path.Combine(AppServices.TempDir, "save_" + Guid.NewGuid().ToString("N") + ".pmbook");
                await BookPackage.SaveAsync(book, temp, embedMedia, report, tempDir: AppServices.TempDir);
                await using (var output = await pickedFile!.OpenWriteAsync())
                await using (var input = File.OpenRead(temp)) await input.CopyToAsync(output);
                // A temporary file that cannot be deleted is left behind rather than failing a
                // save that already worked.
                try { File.Delete(temp); } catch { }
                // This becomes the picked file's URI string, not a file-system path, so the
                // File.Exists check below fails: the session keeps no path, so the next Save asks
                // again, and such a save is not added to the recent list.
                targetPath = pickedFile!.Path.ToString();
            }

            // Set only after the package was written, so a failed save leaves the previous value.
            LastSaveEmbedded = embedMedia;
            bool onDisk = File.Exists(targetPath);
            // Only a real file path becomes the session's path and enters the recent list.
            Session.MarkSaved(onDisk ? targetPath : null);
            if (onDisk)
            {
                AppServices.Settings.AddRecent(targetPath);
                RefreshRecent();
            }
            // The status shows the file name and which of the two save kinds was used.
            AppServices.Main?.SetStatus("Saved " + Path.GetFileName(targetPath) +
                                        (embedMedia ? " (media embedded)" : " (links only)"));
            return true;
        }
        catch (Exception ex)
        {
            // The progress dialog is closed before the error message is shown.
            progress.Dispose();
            await AppServices.Dialogs.MessageAsync("Save failed", ex.Message);
            return false;
        }
        finally
        {
            progress.Dispose();
        }
    }

    // ---- PDF (step 1) -------------------------------------------------

    [RelayCommand]
    private async Task AddPdfAsync()
    {
        // Several files can be picked. Each is added on its own, and one failure is reported
        // without stopping the rest.
        var files = await FileImporter.PickAsync("Add PDF sheet music", true, FileImporter.PdfType);
        foreach (var f in files) await AddPdfFileAsync(f);
    }

    public async Task AddPdfFileAsync(IStorageFile file)
    {
        try
        {
            // The busy text names the file being imported. The finally block clears the busy state
            // even when the import fails.
            IsBusy = true; BusyText = "Importing " + file.Name + "…";
            var src = await FileImporter.ImportAsync(file);
            await AddPdfSourceAsync(src);
        }
        catch (Exception ex)
        {
            await AppServices.Dialogs.MessageAsync("Could not add PDF", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task AddPdfSourceAsync(MediaSource src)
    {
        // A source that cannot be resolved, or a page count of zero or less, throws.
        // AddPdfFileAsync shows that message, and the book is left unchanged.
        if (!await MediaResolver.EnsureResolvedAsync(src, AppServices.Platform.CacheDir))
            throw new FileNotFoundException("The PDF could not be read.", src.DisplayName);
        // Counting pages reads the PDF, so it runs on the thread pool.
        int pages = await Task.Run(() => AppServices.Pages.GetPageCount(src.ResolvedPath!));
        if (pages <= 0) throw new InvalidDataException("The file is not a readable PDF.");

        var doc = new PdfDocumentRef
        {
            Name = Path.GetFileNameWithoutExtension(src.FileName),
            Source = src,
            PageCount = pages,
        };
        Book book = Session.Book;
        book.Documents.Add(doc);
        // Only the first PDF of a book without songs can rename the book, and only when the title
        // is blank or "Untitled Book".
        if (book.Songs.Count == 0 && book.Documents.Count == 1)
        {
            // First PDF of a new book: name the book after it.
            if (string.IsNullOrWhiteSpace(book.Title) || book.Title == "Untitled Book") book.Title = doc.Name;
        }
        // Songs are normalized after the new pages are appended, then the book is marked dirty.
        book.NormalizeSongs();
        Session.MarkDirty();
        AppServices.Main?.SetStatus($"Added {doc.Name} ({pages} pages). Next: identify the songs.");
    }

    [RelayCommand]
    private async Task RemoveDocumentAsync(PdfDocumentRef? doc)
    {
        if (doc is null) return;
        bool ok = await AppServices.Dialogs.ConfirmAsync("Remove PDF",
            $"Remove “{doc.Name}” and its {doc.PageCount} pages from the book? Songs on those pages are removed too.",
            "Remove", "Keep");
        if (!ok) return;
        Book book = Session.Book;
        // The global index of the document's first page. A negative value means the document is
        // not in the book, and nothing changes.
        int first = book.FirstPageOf(doc);
        if (first < 0) return;
        // Example: PDFs A (10 pages), B (5) and C (8). Removing B gives first = 10 and last = 14.
        int last = first + doc.PageCount - 1;
        // Songs that start on those pages go; songs after them shift, a song running into them is cut short.
        book.Songs.RemoveAll(s => s.StartPage >= first && s.StartPage <= last);
        // Continuing the example, a song starting on 16 moves to 11. The removal above already
        // dropped any song starting on 10–14.
        foreach (var s in book.Songs.Where(s => s.StartPage > last)) s.StartPage -= doc.PageCount;
        // A song covering 8–11 is cut to a page count of 2 (pages 8–9). Songs shifted by the
        // previous step now start at or after first, so this step does not touch them.
        foreach (var s in book.Songs.Where(s => s.StartPage < first && s.EndPage >= first)) s.PageCount = first - s.StartPage;
        book.Documents.Remove(doc);
        book.NormalizeSongs();
        // The page service forgets the removed file's resolved path.
        if (!string.IsNullOrEmpty(doc.Source.ResolvedPath)) AppServices.Pages.Forget(doc.Source.ResolvedPath);
        Session.MarkDirty();
    }

    [RelayCommand]
    private void MoveDocumentUp(PdfDocumentRef? doc) => MoveDocument(doc, -1);

    [RelayCommand]
    private void MoveDocumentDown(PdfDocumentRef? doc) => MoveDocument(doc, +1);

    private void MoveDocument(PdfDocumentRef? doc, int delta)
    {
        if (doc is null) return;
        Book book = Session.Book;
        int from = book.Documents.IndexOf(doc);
        int to = from + delta;
        // Moving past either end of the list, or moving a PDF that is not in the book, does
        // nothing.
        if (from < 0 || to < 0 || to >= book.Documents.Count) return;
        // Remember which PDF each song starts on so moving a PDF keeps each song on its own pages.
        var songOwners = book.Songs.Select(s =>
        {
            var (owner, index) = book.ResolvePage(s.StartPage)!.Value;
            return (song: s, pdf: owner, offset: index);
        }).ToList();
        book.Documents.RemoveAt(from);
        book.Documents.Insert(to, doc);
        foreach (var (song, pdf, offset) in songOwners)
            song.StartPage = book.FirstPageOf(pdf) + offset;
        book.NormalizeSongs();
        Session.MarkDirty();
    }

    // ---- songs (step 2) ---------------------------------------------

    /// <summary>First range of unassigned pages, suggested by "Add song".</summary>
    private (int start, int end)? FirstUnassignedRun()
    {
        // Finds the first page with no song and extends the run while the next page is also free.
        // Example: songs on 0–4 and 8–9 of 12 pages give (5, 7).
        Book book = Session.Book;
        int total = book.TotalPages;
        for (int i = 0; i < total; i++)
        {
            if (book.SongAtPage(i) is not null) continue;
            int j = i;
            while (j + 1 < total && book.SongAtPage(j + 1) is null) j++;
            return (i, j);
        }
        // Null when every page belongs to a song, or when the book has no pages.
        return null;
    }

    /// <summary>Asks for a title and a page range until it forms a valid song, then adds it.</summary>
    private async Task<Song?> AddSongWithDialogAsync(string dialogTitle, string initialTitle, int start, int end)
    {
        Book book = Session.Book;
        int total = book.TotalPages;
        // With no pages there is no valid range, so no dialog is shown.
        if (total == 0) return null;

        string title = initialTitle;
        while (true)
        {
            // The hint is rebuilt on each pass of the loop.
            string hint = UnassignedPageCount == 0
                ? "Every page already belongs to a song. The song before the new range is shortened to end just before it."
                : BuildUnassignedHint();
            // The dialog shows and accepts 1-based page numbers from 1 to total. The values are
            // converted back to 0-based indexes below.
            var result = await AppServices.Dialogs.PromptRangeAsync(dialogTitle,
                "Enter the title of the song and the pages (of the whole book) that belong to it.",
                "Song title", title, "First page", "Last page",
                start + 1, end + 1, 1, total, "Add song", hint);
            if (result is null) return null;
            // A blank title becomes "Song N", where N is one more than the current song count.
            title = string.IsNullOrWhiteSpace(result.Text) ? $"Song {book.Songs.Count + 1}" : result.Text.Trim();
            start = result.From - 1;
            end = result.To - 1;

            // A song owns every page from its first page up to the page just before the next song.
            var existing = book.Songs.FirstOrDefault(s => s.StartPage >= start && s.StartPage <= end);
            if (existing is not null)
            {
                await AppServices.Dialogs.MessageAsync("Pages already taken",
                    $"Page {existing.StartPage + 1} is the first page of “{existing.Title}” (pages {existing.StartPage + 1}–{existing.EndPage + 1}). " +
                    "Choose a different range, or select that song and change its pages first.");
                // Asks again with the title and range just entered, so the user only has to
                // correct them.
                continue;
            }
            break;
        }

        var song = new Song { Title = title, StartPage = start, PageCount = end - start + 1 };
        // The song before this one now ends just before it.
        foreach (var s in book.Songs.Where(s => s.StartPage < start && s.EndPage >= start)) s.PageCount = start - s.StartPage;
        book.Songs.Add(song);
        book.NormalizeSongs();
        Session.MarkDirty();
        // Looked up by model song. The lookup finds the new song only once Songs has been resynced
        // with the book.
        SelectedSong = Songs.FirstOrDefault(s => s.Song == song);
        AppServices.Main?.SetStatus($"Added “{song.Title}” (pages {song.StartPage + 1}–{song.EndPage + 1}). Next: add its recording.");
        return song;
    }

    /// <summary>Lists the unassigned page ranges, for example "pages not in a song: 24, 57–60".</summary>
    private string BuildUnassignedHint()
    {
        Book book = Session.Book;
        int total = book.TotalPages;
        var ranges = new List<string>();
        for (int i = 0; i < total; i++)
        {
            // Pages that belong to a song are skipped. Each free page starts a run that extends
            // while the following pages are also free.
            if (book.SongAtPage(i) is not null) continue;
            int j = i;
            while (j + 1 < total && book.SongAtPage(j + 1) is null) j++;
            ranges.Add(j == i ? $"{i + 1}" : $"{i + 1}–{j + 1}");
            // Jumps to the end of the run, so the loop's increment moves to the first page after
            // it. Free indexes 3, 4, 5 and 9 give "4–6, 10".
            i = j;
        }
        // With no free pages the hint is empty.
        return ranges.Count == 0 ? "" : "Pages not in any song yet: " + string.Join(", ", ranges) + ".";
    }

    [RelayCommand]
    private async Task AddSongAsync()
    {
        Book book = Session.Book;
        // Songs are page ranges, so a book without pages cannot take one.
        if (book.TotalPages == 0)
        {
            await AppServices.Dialogs.MessageAsync("Add a PDF first",
                "Songs are ranges of pages, so the book needs a PDF before songs can be added.");
            return;
        }
        var run = FirstUnassignedRun();
        // The first free run is suggested. With no free pages, both ends fall back to the last
        // page, and the dialog warns that the song before it is shortened.
        int start = run?.start ?? book.TotalPages - 1;
        int end = run?.end ?? book.TotalPages - 1;
        await AddSongWithDialogAsync("Add song", $"Song {book.Songs.Count + 1}", start, end);
    }

    /// <summary>"+ song" on a page: a new song that starts exactly there.</summary>
    [RelayCommand]
    private async Task AddSongAtPageAsync(PageItemViewModel? page)
    {
        if (page is null) return;
        Book book = Session.Book;
        // If a song already starts on this page, it is selected instead of making a second song
        // start there.
        Song? existing = book.SongStartingAt(page.GlobalIndex);
        if (existing is not null)
        {
            SelectedSong = Songs.FirstOrDefault(s => ReferenceEquals(s.Song, existing));
            return;
        }
        int start = page.GlobalIndex;
        // The range runs to the page just before the next song's start, or to the last page when
        // no song follows. Example: page index 6 with the next song at 10 gives 6–9.
        int end = book.Songs.Where(s => s.StartPage > start).OrderBy(s => s.StartPage).FirstOrDefault()?.StartPage - 1
                  ?? book.TotalPages - 1;
        await AddSongWithDialogAsync($"New song starting on page {page.PageNumber}", $"Song {book.Songs.Count + 1}",
            start, end);
    }

    /// <summary>Changes the title and page range of the selected song.</summary>
    [RelayCommand]
    private async Task EditSongPagesAsync()
    {
        if (SelectedSong is null) return;
        Book book = Session.Book;
        Song song = SelectedSong.Song;
        int total = book.TotalPages;

        string title = song.Title;
        // The dialog opens with the song's current title and range.
        int start = song.StartPage, end = song.EndPage;
        Song? clash;
        while (true)
        {
            var result = await AppServices.Dialogs.PromptRangeAsync("Song pages",
                "Change the title or the pages (of the whole book) that belong to this song.",
                "Song title", title, "First page", "Last page",
                start + 1, end + 1, 1, total, "Apply",
                BuildUnassignedHint());
            if (result is null) return;
            // A blank title keeps the song's existing title.
            title = string.IsNullOrWhiteSpace(result.Text) ? song.Title : result.Text.Trim();
            start = result.From - 1;
            end = result.To - 1;
            // The song being edited is excluded, so keeping its own first page is not a clash.
            clash = book.Songs.FirstOrDefault(s => s != song && s.StartPage >= start && s.StartPage <= end);
            if (clash is null) break;
            await AppServices.Dialogs.MessageAsync("Pages already taken",
                $"Page {clash.StartPage + 1} is the first page of “{clash.Title}” (pages {clash.StartPage + 1}–{clash.EndPage + 1}). " +
                "Choose a different range, or change that song's pages first.");
        }

        // Moving the first page moves every mark that was measured from it.
        bool restarts = start != song.StartPage && song.Recordings.Any(rec => rec.Markers.Count > 0 || rec.PageTimings.Any(t => t.PageOffset > 0));
        if (restarts && !await AppServices.Dialogs.ConfirmAsync("First page changes",
            "Page times and markers are counted from the first page of the song. Moving the first page shifts them; " +
            "you may need to redo the timing. Continue?", "Continue", "Cancel"))
            return;

        // The song is changed only after the range and any confirmation have passed.
        song.Title = title;
        song.StartPage = start;
        song.PageCount = end - start + 1;
        // Earlier songs that run past the new start are cut to end just before it. The clash check
        // already rules out later songs starting inside the range.
        foreach (var other in book.Songs.Where(s => s != song && s.StartPage < start && s.EndPage >= start))
            other.PageCount = start - other.StartPage;
        book.NormalizeSongs();
        Session.MarkDirty();
        SelectedSong = Songs.FirstOrDefault(s => s.Song == song);
    }

    /// <summary>📌 start: move the selected song's first page to the selected page.</summary>
    [RelayCommand]
    private void SetSongStart(PageItemViewModel? page)
    {
        if (page is null || SelectedSong is null) return;
        Book book = Session.Book;
        Song song = SelectedSong.Song;
        // Only if no other song starts there.
        if (book.Songs.Any(s => s != song && s.StartPage == page.GlobalIndex)) return;
        // The old end is kept unless the new start lies beyond it. Example: a song on 5–8 moved to
        // 10 becomes 10–10, and moved to 3 becomes 3–8.
        int end = Math.Max(song.EndPage, page.GlobalIndex);
        song.StartPage = page.GlobalIndex;
        song.PageCount = Math.Max(1, end - song.StartPage + 1);
        // Keep neighbours contiguous.
        foreach (var other in book.Songs.Where(s => s != song))
        {
            if (other.StartPage < song.StartPage && other.EndPage >= song.StartPage)
                other.PageCount = Math.Max(1, song.StartPage - other.StartPage);
            if (other.StartPage > song.StartPage && song.EndPage >= other.StartPage)
                song.PageCount = Math.Max(1, other.StartPage - song.StartPage);
        }
        book.NormalizeSongs();
        Session.MarkDirty();
        SelectedSong = Songs.FirstOrDefault(s => s.Song == song);
    }

    /// <summary>📌 end: make the selected page the last page of the selected song.</summary>
    [RelayCommand]
    private void SetSongEnd(PageItemViewModel? page)
    {
        if (page is null || SelectedSong is null) return;
        Song song = SelectedSong.Song;
        // A page before the song's start cannot be its end, so nothing changes.
        if (page.GlobalIndex < song.StartPage) return;
        Book book = Session.Book;
        Song? next = book.Songs.Where(s => s != song && s.StartPage > song.StartPage).OrderBy(s => s.StartPage).FirstOrDefault();
        int maxEnd = next is null ? book.TotalPages - 1 : next.StartPage - 1;
        // The end is clamped between the song's start and the page before the next song. Example:
        // start 4, next song at 9, page 12 gives end 8, which is 5 pages.
        song.PageCount = Math.Clamp(page.GlobalIndex, song.StartPage, maxEnd) - song.StartPage + 1;
        book.NormalizeSongs();
        Session.MarkDirty();
        SelectedSong = Songs.FirstOrDefault(s => s.Song == song);
    }

    [RelayCommand]
    private async Task RenameSongAsync()
    {
        if (SelectedSong is null) return;
        var name = await AppServices.Dialogs.PromptAsync("Rename song", "Title:", SelectedSong.Title);
        // A cancelled or blank answer keeps the title. The change is written through the wrapper's
        // Title setter.
        if (!string.IsNullOrWhiteSpace(name)) SelectedSong.Title = name.Trim();
    }

    [RelayCommand]
    private async Task RemoveSongAsync()
    {
        if (SelectedSong is null) return;
        Song song = SelectedSong.Song;
        bool ok = await AppServices.Dialogs.ConfirmAsync("Remove song",
            $"Remove “{song.Title}” and its {song.Recordings.Count} recording link(s)? The PDF pages stay in the book.",
            "Remove", "Keep");
        if (!ok) return;
        // Only the model song is removed. Its recordings go with it, the PDF pages stay, and the
        // lists resync from the book.
        Session.Book.Songs.Remove(song);
        Session.MarkDirty();
    }

    // ---- recordings (step 3) -----------------------------------------

    [RelayCommand]
    private async Task AddRecordingAsync()
    {
        // A recording always belongs to a song, so the picker only opens after a song is selected.
        if (SelectedSong is null)
        {
            await AppServices.Dialogs.MessageAsync("Select a song",
                "Select the song in the Songs list first, then add its recording.");
            return;
        }
        var files = await FileImporter.PickAsync("Add recording to “" + SelectedSong.Title + "”", true, FileImporter.AudioType);
        // Each picked file is imported and added in turn. A failure is reported for that file
        // only.
        foreach (var f in files) await AddRecordingFileAsync(SelectedSong.Song, f);
    }

    public async Task AddRecordingFileAsync(Song song, IStorageFile file)
    {
        try
        {
            // Shows the file name while importing. The finally block clears the busy state even on
            // failure.
            IsBusy = true; BusyText = "Importing " + file.Name + "…";
            var src = await FileImporter.ImportAsync(file);
            AddRecordingSource(song, src);
        }
        catch (Exception ex)
        {
            await AppServices.Dialogs.MessageAsync("Could not add recording", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void AddRecordingSource(Song song, MediaSource src)
    {
        // A new recording starts with one page timing: the song's first page at time 0.
        var rec = new Recording
        {
            Name = Path.GetFileNameWithoutExtension(src.FileName),
            Source = src,
            PageTimings = new List<PageTiming> { new() { PageOffset = 0, TimeMs = 0 } },
        };
        song.Recordings.Add(rec);
        Session.MarkDirty();
        // Selects the song and then the new recording, both matched by their model objects.
        SelectedSong = Songs.FirstOrDefault(s => s.Song == song);
        SelectedRecording = SelectedSong?.Recordings.FirstOrDefault(r => r.Recording == rec);
        // The timing hint appears only for songs of more than one page.
        AppServices.Main?.SetStatus(song.PageCount > 1
            ? $"Added “{rec.Name}” to “{song.Title}”. Next: press Edit timing… to set the page turns."
            : $"Added “{rec.Name}” to “{song.Title}”.");
    }

    /// <summary>Adds a recording that lives at an HTTPS address (for example an mp3 hosted on the web).</summary>
    [RelayCommand]
    private async Task AddRecordingUrlAsync()
    {
        if (SelectedSong is null) return;
        Song song = SelectedSong.Song;
        string? url = await AppServices.Dialogs.PromptAsync("Add recording from a web address",
            "Enter a direct link to an audio file (for example https://example.com/song.mp3). " +
            "Links to web pages such as Soundslice or YouTube cannot be played.", "https://");
        // A cancelled or blank prompt does nothing. The address is trimmed before it is probed.
        if (string.IsNullOrWhiteSpace(url)) return;
        url = url.Trim();

        MediaResolver.UrlProbe probe;
        using (AppServices.Dialogs.Progress("Checking address", url))
        {
            // An exception becomes a probe that is not audio, so it ends in the same "Not an audio
            // file" message path as a failed check.
            try { probe = await MediaResolver.ProbeUrlAsync(url); }
            catch (Exception ex) { probe = new MediaResolver.UrlProbe(false, null, "", 0, ex.Message); }
        }
        if (!probe.IsAudio)
        {
            // A probe without a problem text gets a generic message.
            await AppServices.Dialogs.MessageAsync("Not an audio file", probe.Problem ?? "The address does not point at an audio file.");
            return;
        }
        // The file name and size come from the probe, not from the address.
        var src = MediaSource.FromUrl(url);
        src.FileName = probe.FileName;
        src.SizeBytes = probe.SizeBytes;
        AddRecordingSource(song, src);
    }

    [RelayCommand]
    private async Task RenameRecordingAsync()
    {
        if (SelectedRecording is null) return;
        var name = await AppServices.Dialogs.PromptAsync("Rename recording", "Name (e.g. Vocals, Piano, Click track):", SelectedRecording.Name);
        if (!string.IsNullOrWhiteSpace(name)) SelectedRecording.Name = name.Trim();
    }

    [RelayCommand]
    private async Task RemoveRecordingAsync()
    {
        if (SelectedRecording is null) return;
        var rec = SelectedRecording;
        bool ok = await AppServices.Dialogs.ConfirmAsync("Remove recording",
            $"Remove “{rec.Name}” from “{rec.Owner.Title}”? Its page times and markers are lost.", "Remove", "Keep");
        if (!ok) return;
        // The recording is removed from its owner's model song. The lists resync from the book.
        rec.Owner.Song.Recordings.Remove(rec.Recording);
        Session.MarkDirty();
    }

    [RelayCommand]
    private async Task LocateRecordingAsync()
    {
        if (SelectedRecording is null) return;
        var files = await FileImporter.PickAsync("Locate the audio file for “" + SelectedRecording.Name + "”", false, FileImporter.AudioType);
        var file = files.FirstOrDefault();
        if (file is null) return;
        try
        {
            var src = await FileImporter.ImportAsync(file);
            // Only the source is replaced. The recording's timings and markers stay.
            SelectedRecording.Recording.Source = src;
            Session.MarkDirty();
        }
        catch (Exception ex)
        {
            await AppServices.Dialogs.MessageAsync("Could not locate recording", ex.Message);
        }
    }

    /// <summary>Opens the timing editor. If the song has no recording yet, point at the MP3 list instead.</summary>
    [RelayCommand]
    private void EditTiming()
    {
        if (SelectedSong is null) return;
        // The selected recording is used if it belongs to the selected song. Otherwise the song's
        // first recording is used.
        RecordingItemViewModel? item = SelectedRecording?.Owner == SelectedSong ? SelectedRecording : SelectedSong.Recordings.FirstOrDefault();
        if (item is null)
        {
            // The method is synchronous, so the message task is started and not awaited.
            _ = AppServices.Dialogs.MessageAsync("No recording yet",
                "Add an MP3 to this song first; the timing links the recording to the pages.");
            return;
        }
        if (item.IsMissing)
        {
            _ = AppServices.Dialogs.MessageAsync("File missing", "The audio file for “" + item.Name + "” cannot be found. Press “Locate file…” to point at it.");
            return;
        }
        // The editor gets the model song and recording, not their wrappers.
        AppServices.Main?.OpenTimingEditor(new TimingEditorViewModel(SelectedSong.Song, item.Recording));
    }

    [RelayCommand]
    private void PlaySong()
    {
        if (SelectedSong is null) return;
        // Passes the selected song and recording, if any, to the player, then switches to the
        // player view.
        AppServices.Main?.Player.SelectSong(SelectedSong.Song, SelectedRecording?.Recording);
        AppServices.Main?.ShowPlayerCommand.Execute(null);
    }

    // ---- drag & drop ---------------------------------------------------

    /// <summary>
    /// Imports files dropped on the workspace: a .pmbook opens the book, PDFs go to the PDF list, an MP3 goes to the
    /// given page/song when hovering over one, otherwise to the selected song.
    /// </summary>
    public async Task HandleDroppedFilesAsync(IEnumerable<IStorageItem> items, PageItemViewModel? targetPage, SongItemViewModel? targetSong)
    {
        // Folders in the drop are ignored. Files are handled in order: books, then PDFs, then
        // audio.
        var files = items.OfType<IStorageFile>().ToList();
        foreach (var f in files.Where(f => FileImporter.IsBook(f.Name)))
        {
            string path = await FileImporter.ToLocalPathAsync(f);
            await AppServices.Main.OpenReceivedBookAsync(path);
        }
        // PDFs go through AddPdfFileAsync, which reports each failure on its own.
        foreach (var f in files.Where(f => FileImporter.IsPdf(f.Name))) await AddPdfFileAsync(f);

        var audio = files.Where(f => FileImporter.IsAudio(f.Name)).ToList();
        if (audio.Count == 0) return;
        // Audio needs songs, and songs need pages, so a drop on a book with no pages only explains
        // step 1.
        if (Pages.Count == 0)
        {
            await AppServices.Dialogs.MessageAsync("Add the PDF first", "Step 1 is the PDF with the sheet music. Recordings are added to songs in step 3.");
            return;
        }
        // The target song is the song row under the drop or, failing that, the song that owns the
        // page under the drop.
        var song = targetSong?.Song;
        song ??= targetPage is null ? null : Session.Book.SongAtPage(targetPage.GlobalIndex);
        // A drop on a page outside any song offers a new song there, named after the first audio
        // file. Cancelling the dialog adds no recordings.
        if (song is null && targetPage is not null)
        {
            // A page that belongs to no song: offer a new song there, which runs to just before the next one.
            Book book = Session.Book;
            Song? next = book.Songs.Where(s => s.StartPage > targetPage.GlobalIndex).OrderBy(s => s.StartPage).FirstOrDefault();
            int end = (next?.StartPage ?? book.TotalPages) - 1;
            song = await AddSongWithDialogAsync($"New song starting on page {targetPage.PageNumber}",
                Path.GetFileNameWithoutExtension(audio[0].Name), targetPage.GlobalIndex, end);
            if (song is null) return;
        }
        // With no page or song under the drop, the selected song is used. Without songs, or
        // without a selection, the user is told what to do.
        if (song is null)
        {
            if (Songs.Count == 0)
            {
                await AppServices.Dialogs.MessageAsync("Identify the songs first",
                    "Step 2 is to define the songs (which pages belong to which song). Press “Add song”, then drop the MP3 onto the song.");
                return;
            }
            if (SelectedSong is null)
            {
                await AppServices.Dialogs.MessageAsync("Drop onto a song", "Drop the MP3 onto a song in the Songs list (or onto one of its pages).");
                return;
            }
            song = SelectedSong.Song;
        }
        // Every dropped audio file is added to that one song, each imported and reported on its
        // own.
        foreach (var f in audio) await AddRecordingFileAsync(song, f);
    }
}
