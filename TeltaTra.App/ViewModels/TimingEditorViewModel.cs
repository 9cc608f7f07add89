/*
 * Drives the timing editor: plays a recording through the shared audio player, keeps the visible
 * page or two-page spread in step with playback, and edits the recording's page start times and
 * markers through TimingEngine. Activate subscribes to player events, starts a 50 ms timer and
 * loads audio, and Deactivate undoes these, so the two must come in pairs. Each Tick reads the
 * player position, turns the page when following playback, and updates the highlight and the
 * current-row flags of both lists. Page bitmaps render asynchronously per spread, and
 * _renderedSpread/_renderedTwo let a finished render tell whether it is stale. Edits write
 * straight into Recording or Song, refresh the bound collections and mark the session dirty.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeltaTra.App.Controls;
using TeltaTra.App.Services;
using TeltaTra.Core.Audio;
using TeltaTra.Core.Models;
using TeltaTra.Core.Timing;

namespace TeltaTra.App.ViewModels;

/// <summary>
/// Timing editor for a song/recording pair: play the recording, turn pages in
/// time, and mark precise spots on the pages.
///
/// Pages timing: while playing, the user presses "next page now" exactly when the
/// music reaches the top of the next page; the page start time is stored per page.
///
/// Markers: tapping a page (while tapping adds markers) adds a marker at the current
/// playback position; markers drive the highlight; tapping a marker dot seeks to it.
/// </summary>
public sealed partial class TimingEditorViewModel : ViewModelBase, IActivatable
{
    /// <summary>
    /// Polls the player position for Tick about 20 times a second.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// -1 never matches a real spread, so setting it forces the next RenderSpreadAsync to render
    /// again.
    /// </summary>
    private int _renderedSpread = -1;
    /// <summary>
    /// Paired with _renderedSpread so that a render which finishes after the layout changed can see
    /// it is stale.
    /// </summary>
    private bool _renderedTwo;
    /// <summary>
    /// Tick does nothing after Deactivate, even if a tick is still queued.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Set only after the audio loads; Seek and the playback commands ignore calls until then.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// While true, Tick stops pushing SliderPosition so the thumb is not pulled back, and every
    /// slider value seeks.
    /// </summary>
    private bool _dragging;

    public Song Song { get; }
    public Recording Recording { get; }
    public IAudioPlayer Audio => AppServices.Audio;

    public string SongTitle => Song.Title;
    public string RecordingName => Recording.Name;
    public int PageCount => Song.PageCount;

    public ObservableCollection<PageTimingItem> PageTimings { get; } = new();
    public ObservableCollection<MarkerItem> Markers { get; } = new();
    /// <summary>
    /// Markers of the page currently shown on each side, rebuilt by RebuildPageMarkers whenever the
    /// shown pages change.
    /// </summary>
    public ObservableCollection<TimeMarker> LeftMarkers { get; } = new();
    public ObservableCollection<TimeMarker> RightMarkers { get; } = new();

    [ObservableProperty] private int _pageOffset;
    [ObservableProperty] private Bitmap? _leftPage;
    [ObservableProperty] private Bitmap? _rightPage;
    /// <summary>
    /// -1 means no right page is shown.
    /// </summary>
    [ObservableProperty] private int _rightPageOffset = -1;
    [ObservableProperty] private int _leftPageOffset;
    [ObservableProperty] private bool _isLandscape = true;
    [ObservableProperty] private HighlightRegion? _leftHighlight;
    [ObservableProperty] private HighlightRegion? _rightHighlight;

    [ObservableProperty] private double _positionMs;
    [ObservableProperty] private double _durationMs;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private bool _tapAddsMarker = true;
    [ObservableProperty] private bool _followPlayback = true;
    [ObservableProperty] private MarkerItem? _selectedMarker;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private double _viewportWidth = 800;
    [ObservableProperty] private double _viewportHeight = 1000;
    [ObservableProperty] private double _renderScale = 1.0;

    /// <summary>
    /// Two-page spreads appear only in landscape and only when the song has more than one page.
    /// </summary>
    public bool TwoPages => IsLandscape && Song.PageCount > 1;
    public bool HasRightPage => RightPageOffset >= 0;
    public string PageText => $"Page {PageOffset + 1} of {PageCount}";
    /// <summary>
    /// The ▶ marks whichever visible page is the current page.
    /// </summary>
    public string LeftLabel => LeftPageOffset == PageOffset ? $"▶ p.{LeftPageOffset + 1}" : $"p.{LeftPageOffset + 1}";
    public string RightLabel => RightPageOffset == PageOffset ? $"▶ p.{RightPageOffset + 1}" : $"p.{RightPageOffset + 1}";
    public string PositionText => TimingEngine.FormatTime(PositionMs);
    public string DurationText => TimingEngine.FormatTime(DurationMs);
    public string PlayPauseGlyph => IsPlaying ? "⏸" : "▶";
    public string? SelectedMarkerId => SelectedMarker?.Marker.Id;
    public bool CanGoPrevPage => PageOffset > 0;
    public bool CanGoNextPage => PageOffset < PageCount - 1;
    /// <summary>
    /// The button sets the start of the next page, shown one-based: at offset 0 it reads "Page 2
    /// starts now".
    /// </summary>
    public string NextPageNowText => PageOffset >= PageCount - 1 ? "Last page" : $"Page {PageOffset + 2} starts now";
    public string IntroText => PageCount <= 1
        ? "This song has a single page, so no page turns are needed. Tap the page where the music is to add markers (optional); they drive the highlight and tap-to-seek."
        : "Play the recording. When the music reaches the top of the next page, press the big button (or key N). Then tap the page where the music is to add markers.";

    public double HighlightHeight
    {
        get => Song.HighlightHeight;
        set
        {
            // Values are kept within 0.02..0.30 (0.5 becomes 0.30); an unchanged value returns
            // early, so nothing is notified or marked dirty.
            var v = Math.Clamp(value, 0.02, 0.30);
            if (Math.Abs(Song.HighlightHeight - v) < 0.0001) return;
            Song.HighlightHeight = v;
            OnPropertyChanged();
            UpdateHighlight();
            AppServices.Session.MarkDirty();
        }
    }

    /// <summary>Bound to the position slider (0..DurationMs).</summary>
    public double SliderPosition
    {
        get => PositionMs;
        // Outside a drag, only jumps over 250 ms seek, so echoes of Tick's own updates are
        // ignored: at 10,000 ms, 10,100 is dropped while 12,000 seeks.
        set { if (_dragging || Math.Abs(value - PositionMs) > 250) Seek(value); }
    }

    public TimingEditorViewModel(Song song, Recording recording)
    {
        Song = song;
        Recording = recording;
        _timer.Tick += (_, _) => Tick();
        // Both lists are filled from the recording at construction, before any audio loads.
        RebuildPageTimings();
        RebuildMarkers();
    }

    partial void OnPageOffsetChanged(int value)
    {
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(CanGoPrevPage));
        OnPropertyChanged(nameof(CanGoNextPage));
        OnPropertyChanged(nameof(NextPageNowText));
        OnPropertyChanged(nameof(LeftLabel));
        OnPropertyChanged(nameof(RightLabel));
        UpdateHighlight();
        // Unawaited; RenderSpreadAsync returns at once when this spread is already rendered.
        _ = RenderSpreadAsync();
    }

    partial void OnIsLandscapeChanged(bool value)
    {
        OnPropertyChanged(nameof(TwoPages));
        // Orientation decides one or two pages per spread, so the current bitmaps are discarded.
        _renderedSpread = -1;
        _ = RenderSpreadAsync();
    }

    partial void OnIsPlayingChanged(bool value) => OnPropertyChanged(nameof(PlayPauseGlyph));

    partial void OnDurationMsChanged(double value) => OnPropertyChanged(nameof(DurationText));

    partial void OnTapAddsMarkerChanged(bool value) =>
        StatusText = value ? "Tap the page where the music currently is to add a marker." : "Tap the page to seek to that spot.";

    partial void OnSelectedMarkerChanged(MarkerItem? value) => OnPropertyChanged(nameof(SelectedMarkerId));

    public void Activate()
    {
        _active = true;
        Audio.StateChanged += OnAudioStateChanged;
        Audio.MediaEnded += OnMediaEnded;
        Audio.DurationChanged += OnDurationChanged;
        _timer.Start();
        // Runs unawaited; commands stay inert until it sets _loaded.
        _ = LoadAudioAsync();
        _renderedSpread = -1;
        _ = RenderSpreadAsync();
        AppServices.Platform.KeepScreenOn(true);
    }

    public void Deactivate()
    {
        _active = false;
        _timer.Stop();
        Audio.StateChanged -= OnAudioStateChanged;
        Audio.MediaEnded -= OnMediaEnded;
        Audio.DurationChanged -= OnDurationChanged;
        // A failing Pause is ignored so that the rest of the teardown still runs.
        try { Audio.Pause(); } catch { }
        AppServices.Platform.KeepScreenOn(false);
        // Stores the player's duration only if the recording has none yet.
        if (Recording.DurationMs <= 0 && DurationMs > 0) Recording.DurationMs = DurationMs;
    }

    private async Task LoadAudioAsync()
    {
        try
        {
            StatusText = "Loading audio…";
            // On failure _loaded stays false, so the editor stays inert.
            if (!await Core.Packaging.MediaResolver.EnsureResolvedAsync(Recording.Source, AppServices.Platform.CacheDir))
            {
                StatusText = "Audio file not found.";
                return;
            }
            var path = Recording.Source.ResolvedPath!;
            if (!Audio.IsLoaded || !string.Equals(AppServices.LoadedAudioPath, path, StringComparison.OrdinalIgnoreCase))
            {
                await Audio.LoadAsync(path);
                AppServices.LoadedAudioPath = path;
            }
            _loaded = true;
            // The clamp keeps the page within 0..PageCount-1.
            PageOffset = Math.Clamp(TimingEngine.PageOffsetAt(Recording, Audio.PositionMs), 0, PageCount - 1);
            DurationMs = Audio.DurationMs;
            if (DurationMs > 0) Recording.DurationMs = DurationMs;
            StatusText = IntroText;
        }
        catch (Exception ex)
        {
            StatusText = "Could not load audio: " + ex.Message;
        }
    }

    /// <summary>
    /// Player events are posted to the UI thread before any bound property is changed.
    /// </summary>
    private void OnAudioStateChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        IsPlaying = Audio.State == PlaybackState.Playing;
        OnPropertyChanged(nameof(PlayPauseGlyph));
    });

    private void OnDurationChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        DurationMs = Audio.DurationMs;
        if (DurationMs > 0) Recording.DurationMs = DurationMs;
        OnPropertyChanged(nameof(DurationText));
    });

    private void OnMediaEnded(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        IsPlaying = false;
        OnPropertyChanged(nameof(PlayPauseGlyph));
    });

    private void Tick()
    {
        if (!_active) return;
        PositionMs = Audio.PositionMs;
        OnPropertyChanged(nameof(PositionText));
        if (!_dragging) OnPropertyChanged(nameof(SliderPosition));

        if (FollowPlayback && IsPlaying)
        {
            // Pages turn by themselves only while playing and following, so browsing pages while
            // paused is not undone.
            var newOffset = TimingEngine.PageOffsetAt(Recording, PositionMs);
            if (newOffset != PageOffset) PageOffset = Math.Clamp(newOffset, 0, PageCount - 1);
        }

        UpdateHighlight();

        var current = TimingEngine.CurrentMarker(Recording, PositionMs);
        foreach (var m in Markers) m.IsCurrent = current != null && m.Marker.Id == current.Id;

        // Found from the position rather than PageOffset, so the page list marks the page being
        // played even while the view shows another.
        var cur = TimingEngine.PageOffsetAt(Recording, PositionMs);
        foreach (var p in PageTimings) p.IsCurrent = p.PageOffset == cur;
    }

    /// <summary>Shows the highlight for the current playback position on whichever
    /// visible page it falls on.</summary>
    private void UpdateHighlight()
    {
        var hl = TimingEngine.HighlightAt(Song, Recording, PositionMs);
        // The highlight appears only on the visible page it belongs to: with pages 2|3 shown, a
        // highlight on offset 3 goes right and the left one is cleared.
        LeftHighlight = hl is { PageOffset: var o } && o == LeftPageOffset ? hl : null;
        RightHighlight = RightPageOffset >= 0 && hl is { PageOffset: var ro } && ro == RightPageOffset ? hl : null;
    }

    public void SetViewport(double width, double height, double scale)
    {
        // Zero or negative sizes (layout not done yet) are ignored.
        if (width <= 0 || height <= 0) return;
        // Small size jitter of 32 px or less does not re-render; orientation is still updated, and
        // a flip re-renders through OnIsLandscapeChanged.
        var changed = Math.Abs(width - ViewportWidth) > 32 || Math.Abs(height - ViewportHeight) > 32 || Math.Abs(scale - RenderScale) > 0.01;
        ViewportWidth = width;
        ViewportHeight = height;
        RenderScale = scale;
        IsLandscape = width > height;
        if (changed)
        {
            _renderedSpread = -1;
            _ = RenderSpreadAsync();
        }
    }

    private async Task RenderSpreadAsync()
    {
        var two = TwoPages;
        var pages = TimingEngine.VisiblePages(PageOffset, PageCount, two);
        if (pages.Length == 0) return;

        // The unit of rendering: a spread index in two-page mode, otherwise the single page
        // offset.
        var spread = two ? TimingEngine.SpreadIndexForPage(PageOffset) : PageOffset;
        // A null LeftPage, left by a failed render, lets the same spread try again.
        if (spread == _renderedSpread && two == _renderedTwo && LeftPage != null) return;

        _renderedSpread = spread;
        _renderedTwo = two;

        // In pixels, each page gets half the width in two-page mode: 800×1000 at scale 2 gives
        // 800×2000 per page.
        var maxW = (int)(ViewportWidth * RenderScale / (two ? 2 : 1));
        var maxH = (int)(ViewportHeight * RenderScale);
        var book = AppServices.Session.Book;
        try
        {
            // Song.StartPage plus the song-relative offset gives the page number in the book.
            var left = await AppServices.Pages.RenderAsync(book, Song.StartPage + pages[0], maxW, maxH);
            Bitmap? right = null;
            if (pages.Length > 1) right = await AppServices.Pages.RenderAsync(book, Song.StartPage + pages[1], maxW, maxH);

            // Another render started while awaiting; its results win and these bitmaps are
            // dropped.
            if (_renderedSpread != spread || _renderedTwo != two) return;
            LeftPage = left;
            RightPage = right;
            LeftPageOffset = pages[0];
            RightPageOffset = pages.Length > 1 ? pages[1] : -1;
            RebuildPageMarkers();
            UpdateHighlight();
            OnPropertyChanged(nameof(HasRightPage));
            OnPropertyChanged(nameof(LeftLabel));
            OnPropertyChanged(nameof(RightLabel));

            // prefetch neighbours
            var first = two ? (spread + 1) * 2 : PageOffset + 1;
            // Starts rendering the next spread's pages (after spread 1, offsets 4 and 5) or the
            // next single page; the results are not kept here.
            for (var i = 0; i < (two ? 2 : 1); i++)
            {
                var p = first + i;
                if (p < PageCount) _ = AppServices.Pages.RenderAsync(book, Song.StartPage + p, maxW, maxH);
            }
        }
        catch
        {
            // Render errors are shown as an empty page, which the LeftPage check above retries.
            if (_renderedSpread == spread && _renderedTwo == two) { LeftPage = null; RightPage = null; }
        }
    }

    private void RebuildPageTimings()
    {
        PageTimings.Clear();
        for (var i = 0; i < PageCount; i++)
        {
            var pt = Recording.PageTimings.FirstOrDefault(x => x.PageOffset == i);
            // Page 0 always counts as timed at 0; other pages take the recording's time, or 0 with
            // HasTiming false when none exists.
            PageTimings.Add(new PageTimingItem { PageOffset = i, HasTiming = i == 0 || pt != null, TimeMs = i == 0 ? 0 : (pt?.TimeMs ?? 0) });
        }
    }

    /// <summary>
    /// Updates the existing rows in place under the same rules as RebuildPageTimings, keeping the
    /// row objects and their IsCurrent flags.
    /// </summary>
    private void RefreshPageTimings()
    {
        foreach (var item in PageTimings)
        {
            var pt = Recording.PageTimings.FirstOrDefault(x => x.PageOffset == item.PageOffset);
            item.HasTiming = item.PageOffset == 0 || pt != null;
            item.TimeMs = item.PageOffset == 0 ? 0 : (pt?.TimeMs ?? 0);
        }
    }

    private void RebuildMarkers()
    {
        // Rows are replaced below, so the selection is restored by marker Id.
        var keep = SelectedMarker?.Marker.Id;
        Markers.Clear();
        // The list is sorted by time; the recording's own order is left as it is.
        foreach (var m in Recording.Markers.OrderBy(m => m.TimeMs)) Markers.Add(new MarkerItem(m));
        SelectedMarker = Markers.FirstOrDefault(m => m.Marker.Id == keep);
        RebuildPageMarkers();
        OnPropertyChanged(nameof(MarkerCountText));
    }

    private void RebuildPageMarkers()
    {
        LeftMarkers.Clear();
        RightMarkers.Clear();
        foreach (var m in Recording.Markers)
        {
            // A marker lands on at most one side, and on the right only when a right page is
            // shown.
            if (m.PageOffset == LeftPageOffset) LeftMarkers.Add(m);
            else if (RightPageOffset >= 0 && m.PageOffset == RightPageOffset) RightMarkers.Add(m);
        }
    }

    public string MarkerCountText => $"{Recording.Markers.Count} marker(s)";

    // ------------------------- commands / actions -------------------------

    [RelayCommand]
    private void PlayPause()
    {
        if (!_loaded) return;
        if (Audio.State == PlaybackState.Playing) Audio.Pause();
        else Audio.Play();
    }

    [RelayCommand]
    private void Stop()
    {
        if (!_loaded) return;
        Audio.Pause();
        // Stop is pause plus rewind; Tick runs at once so the UI updates without waiting for the
        // timer.
        Audio.Seek(0);
        if (FollowPlayback) PageOffset = 0;
        Tick();
    }

    [RelayCommand]
    private void Nudge(string? ms)
    {
        if (!_loaded || string.IsNullOrWhiteSpace(ms)) return;
        // The parameter is a signed millisecond offset such as "-5000"; text that does not parse
        // is ignored.
        if (double.TryParse(ms, out var delta)) Seek(Audio.PositionMs + delta);
    }

    public void Seek(double ms)
    {
        if (!_loaded) return;
        // With an unknown duration (0) the value itself is the upper bound, so only negatives
        // change: -300 becomes 0; with a 60,000 ms duration, 75,000 becomes 60,000.
        ms = Math.Clamp(ms, 0, Math.Max(0, DurationMs > 0 ? DurationMs : ms));
        Audio.Seek(ms);
        PositionMs = ms;
        if (FollowPlayback) PageOffset = Math.Clamp(TimingEngine.PageOffsetAt(Recording, ms), 0, PageCount - 1);
        Tick();
    }

    public void BeginSliderDrag() => _dragging = true;
    /// <summary>
    /// _dragging is cleared first so the following Tick updates the slider again.
    /// </summary>
    public void EndSliderDrag(double value) { _dragging = false; Seek(value); }

    [RelayCommand]
    private void PrevPage() { if (PageOffset > 0) PageOffset--; }

    [RelayCommand]
    private void NextPage() { if (PageOffset < PageCount - 1) PageOffset++; }

    /// <summary>Records "page starts now" for the next page and advances the view –
    /// the core interaction: listen, watch the music, press when it turns.</summary>
    [RelayCommand]
    private void NextPageNow()
    {
        if (PageOffset >= PageCount - 1) return;
        var next = PageOffset + 1;
        // Takes the player's position at the moment of the press, not the last Tick value.
        TimingEngine.SetPageStart(Recording, next, Audio.PositionMs);
        RefreshPageTimings();
        PageOffset = next;
        AppServices.Session.MarkDirty();
        StatusText = next < PageCount - 1
            ? $"Page {next + 1} starts at {TimingEngine.FormatTime(Audio.PositionMs)}. Keep playing; press again at the top of page {next + 2}."
            : $"Page {next + 1} starts at {TimingEngine.FormatTime(Audio.PositionMs)}. All page turns are set – press Done when you are finished.";
    }

    [RelayCommand]
    private void SetPageStartNow(PageTimingItem? item)
    {
        // Page 0 always starts at 0 and cannot be set or cleared.
        if (item == null || item.PageOffset == 0) return;
        TimingEngine.SetPageStart(Recording, item.PageOffset, Audio.PositionMs);
        RefreshPageTimings();
        AppServices.Session.MarkDirty();
    }

    [RelayCommand]
    private void ClearPageStart(PageTimingItem? item)
    {
        if (item == null || item.PageOffset == 0) return;
        TimingEngine.ClearPageStart(Recording, item.PageOffset);
        RefreshPageTimings();
        AppServices.Session.MarkDirty();
    }

    [RelayCommand]
    private void GoToPage(PageTimingItem? item)
    {
        if (item == null) return;
        // Untimed pages move the view without seeking; the assignment after Seek overrides any
        // page Seek picked.
        if (item.HasTiming) Seek(TimingEngine.PageStartTime(Recording, item.PageOffset));
        PageOffset = item.PageOffset;
    }

    [RelayCommand]
    private void PageTap(PageTap? tap)
    {
        if (tap == null) return;
        // Tag "R" means the right page; any other tag means the left one.
        var offset = Equals(tap.Tag, "R") ? RightPageOffset : LeftPageOffset;
        if (offset < 0) return;

        // A tap on a marker dot selects it and seeks there, whatever TapAddsMarker says; no marker
        // is added.
        if (tap.MarkerId != null)
        {
            var item = Markers.FirstOrDefault(m => m.Marker.Id == tap.MarkerId);
            if (item != null)
            {
                SelectedMarker = item;
                Seek(item.Marker.TimeMs);
            }
            return;
        }

        if (TapAddsMarker)
        {
            var m = TimingEngine.AddMarker(Recording, offset, tap.X, tap.Y, Audio.PositionMs);
            // a marker on a page without a start time also sets that page's start
            if (offset > 0 && !TimingEngine.HasPageTiming(Recording, offset))
            {
                TimingEngine.SetPageStart(Recording, offset, Audio.PositionMs);
                RefreshPageTimings();
            }
            // A tap on the other visible page makes it the current page.
            if (offset != PageOffset) PageOffset = offset;
            RebuildMarkers();
            // RebuildMarkers created new rows, so the new marker is found again by Id.
            SelectedMarker = Markers.FirstOrDefault(x => x.Marker.Id == m.Id);
            UpdateHighlight();
            AppServices.Session.MarkDirty();
            StatusText = $"Marker added on page {offset + 1} at {TimingEngine.FormatTime(m.TimeMs)}.";
        }
        else
        {
            // In seek mode the tap point is converted to a time by TimingEngine.TimeForTap.
            Seek(TimingEngine.TimeForTap(Song, Recording, offset, tap.X, tap.Y));
        }
    }

    [RelayCommand]
    private void MarkerMoved(PageTap? tap)
    {
        // Only the position changes, so the time-sorted list keeps its order and just refreshes
        // the row's texts.
        if (tap?.MarkerId == null) return;
        var m = Recording.Markers.FirstOrDefault(x => x.Id == tap.MarkerId);
        if (m == null) return;
        m.X = tap.X;
        m.Y = tap.Y;
        Markers.FirstOrDefault(x => x.Marker.Id == m.Id)?.Refresh();
        RebuildPageMarkers();
        UpdateHighlight();
        AppServices.Session.MarkDirty();
    }

    [RelayCommand]
    private void SetMarkerTimeNow(MarkerItem? item)
    {
        if (item == null) return;
        item.Marker.TimeMs = Audio.PositionMs;
        // A new time can change the order, so the recording is sorted and the list rebuilt.
        TimingEngine.SortMarkers(Recording);
        RebuildMarkers();
        SelectedMarker = Markers.FirstOrDefault(x => x.Marker.Id == item.Marker.Id);
        AppServices.Session.MarkDirty();
    }

    [RelayCommand]
    private void GoToMarker(MarkerItem? item)
    {
        if (item == null) return;
        SelectedMarker = item;
        // Set before Seek; with FollowPlayback on, Seek sets the page again from the marker's
        // time.
        PageOffset = item.Marker.PageOffset;
        Seek(item.Marker.TimeMs);
    }

    [RelayCommand]
    private void DeleteMarker(MarkerItem? item)
    {
        // With no argument the selected marker is deleted.
        item ??= SelectedMarker;
        if (item == null) return;
        Recording.Markers.Remove(item.Marker);
        if (SelectedMarker == item) SelectedMarker = null;
        RebuildMarkers();
        UpdateHighlight();
        AppServices.Session.MarkDirty();
    }

    [RelayCommand]
    private async Task ClearMarkersAsync()
    {
        if (Recording.Markers.Count == 0) return;
        // Declining the confirmation leaves every marker in place.
        if (!await AppServices.Dialogs.ConfirmAsync("Clear markers", $"Delete all {Recording.Markers.Count} markers of this recording?", "Delete", "Keep")) return;
        Recording.Markers.Clear();
        SelectedMarker = null;
        RebuildMarkers();
        UpdateHighlight();
        AppServices.Session.MarkDirty();
    }

    [RelayCommand]
    private void Back() => AppServices.Main?.CloseTimingEditor();
}
