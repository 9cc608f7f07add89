/*
 * Runs the player screen. It mirrors the session's songs, loads the chosen recording into the
 * shared audio engine, renders the visible page or two-page spread, and moves the "now playing"
 * highlight as the audio advances. A 40 ms dispatcher timer drives Tick, which reads the engine
 * position, turns pages while playing, asks for a new render when the spread or page mode changes,
 * and puts the highlight on the left or right slot. Activate subscribes to audio events and starts
 * the timer, and Deactivate undoes both, so audio callbacks only reach this object while the
 * screen is shown. As sync leader it publishes its state on user actions and once a second while
 * playing. As follower it maps each incoming state onto a local song and recording, then pauses,
 * seeks or schedules a start.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeltaTra.App.Controls;
using TeltaTra.App.Services;
using TeltaTra.Core.Audio;
using TeltaTra.Core.Models;
using TeltaTra.Core.Networking;
using TeltaTra.Core.Packaging;
using TeltaTra.Core.Timing;

namespace TeltaTra.App.ViewModels;

/// <summary>
/// The whole point of the app: the book page(s) with timing-point highlights, the recording
/// picker and transport controls. Everything that makes it a *practice* tool lives here.
/// </summary>
public sealed partial class PlayerViewModel : ViewModelBase, IActivatable
{
    /// <summary>
    /// Shortcuts to app-wide services. The constructor subscribes to Session and Sync events for
    /// the life of this object, while audio events are only subscribed between Activate and
    /// Deactivate.
    /// </summary>
    public BookSession Session => AppServices.Session;
    public IAudioPlayer Audio => AppServices.Audio;
    public SyncService Sync => AppServices.Sync;

    // ------------------------------------------------------------------
    // Observable state
    // ------------------------------------------------------------------
    public ObservableCollection<Song> Songs { get; } = new();
    public ObservableCollection<Recording> Recordings { get; } = new();

    /// <summary>Markers of the current spread's left page, for the dot overlay.</summary>
    public ObservableCollection<TimeMarker> LeftMarkers { get; } = new();

    /// <summary>Markers of the current spread's right page; empty when showing only one.</summary>
    public ObservableCollection<TimeMarker> RightMarkers { get; } = new();

    /// <summary>
    /// Computed properties raise no notifications of their own, so SelectSong and
    /// OnCurrentRecordingChanged raise them by hand.
    /// </summary>
    public bool HasSong => CurrentSong is not null;
    public bool HasRecording => CurrentRecording is not null;

    [ObservableProperty] private Song? _currentSong;
    [ObservableProperty] private Recording? _currentRecording;

    [ObservableProperty] private bool _isLandscape;

    // Rendered page images. Two of them in landscape, one in portrait.
    [ObservableProperty] private Bitmap? _leftPage;
    [ObservableProperty] private Bitmap? _rightPage;
    /// <summary>
    /// -1 means no page in that slot. RenderSpreadAsync sets these to 0-based offsets within the
    /// song once a render lands, and HasRightPage, PageText and the labels test them.
    /// </summary>
    [ObservableProperty] private int _leftPageOffset = -1;
    [ObservableProperty] private int _rightPageOffset = -1;

    // The "now playing" highlight for each page; null when it is not on that page.
    [ObservableProperty] private HighlightRegion? _leftHighlight;
    [ObservableProperty] private HighlightRegion? _rightHighlight;

    [ObservableProperty] private double _positionMs;
    [ObservableProperty] private double _durationMs;
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private string _statusText = "";

    /// <summary>
    /// The page offset that playback, seeks and TurnPage write. RenderSpreadAsync derives the
    /// visible pages from it, so it can run ahead of LeftPageOffset until the next render finishes.
    /// </summary>
    [ObservableProperty] private int _currentPageOffset;   // left page's offset
    public bool HasRightPage => RightPageOffset >= 0;
    /// <summary>
    /// These defaults are used until SetViewport reports a real size. Render sizes are these values
    /// multiplied by RenderScale.
    /// </summary>
    [ObservableProperty] private double _viewportWidth = 800;
    [ObservableProperty] private double _viewportHeight = 1000;
    [ObservableProperty] private double _renderScale = 1;

    [ObservableProperty] private string _syncText = "";

    // ------------------------------------------------------------------
    // Fill-the-whole-page display mode: the chrome hides and a transient overlay carries
    // the controls.
    // ------------------------------------------------------------------
    [ObservableProperty]
    private bool _fillDisplay;

    [ObservableProperty]
    private bool _overlayVisible = true;

    public bool ShowChrome => !FillDisplay;
    public bool ShowOverlay => FillDisplay && OverlayVisible;
    /// <summary>
    /// The cursor is hidden only when the pages fill the display, the overlay has gone and audio is
    /// playing. Each read builds a new Cursor.
    /// </summary>
    public Cursor PagesCursor => FillDisplay && !OverlayVisible && IsPlaying
        ? new Cursor(StandardCursorType.None)
        : Cursor.Default;

    // ------------------------------------------------------------------
    // Computed
    // ------------------------------------------------------------------
    public bool TwoPages => IsLandscape && CurrentSong is not null && CurrentSong.PageCount > 1;

    public string SongTitle => CurrentSong?.Title ?? "No song selected";

    public string PageText
    {
        get
        {
            if (CurrentSong is null) return "";
            // Single-page text is used outside two-page mode or when the last render had no right
            // page. For example, left 2, right 3 and PageCount 10 give "Pages 3–4 of 10".
            if (!TwoPages || RightPageOffset < 0)
                return $"Page {LeftPageOffset + 1} of {CurrentSong.PageCount}";
            return $"Pages {LeftPageOffset + 1}–{RightPageOffset + 1} of {CurrentSong.PageCount}";
        }
    }

    public string PositionText => TimingEngine.FormatTime(PositionMs);
    public string DurationText => TimingEngine.FormatTime(DurationMs);

    public string PlayPauseGlyph => IsPlaying ? "⏸" : "▶";

    public string LeftLabel => CurrentSong is null ? "Select a song in the Library"
        : $"p.{LeftPageOffset + 1}";
    public string RightLabel => $"p.{RightPageOffset + 1}";

    /// <summary>
    /// The role lives in SyncService and changes outside this class, so UpdateSyncText raises the
    /// change notifications for both flags.
    /// </summary>
    public bool IsLeading => Sync.Role == SyncRole.Leader;
    public bool IsFollowing => Sync.Role == SyncRole.Follower;

    /// <summary>
    /// IndexOf scans Songs. The result is -1 with no song, which makes both CanPrevSong and
    /// CanNextSong false.
    /// </summary>
    public int SongIndex => CurrentSong is null ? -1 : Songs.IndexOf(CurrentSong);
    public bool CanPrevSong => SongIndex > 0;
    public bool CanNextSong => SongIndex >= 0 && SongIndex < Songs.Count - 1;
    public bool HasMultipleRecordings => Recordings.Count > 1;

    // For the slider: small changes coming from our own position updates don't feed back
    // into a seek.
    public double SliderPosition
    {
        get => PositionMs;
        set
        {
            // Tick re-raises SliderPosition every 40 ms, so a value written back by the binding
            // only seeks during a drag or when it differs by more than 250 ms. For example, 10 320
            // against a PositionMs of 10 300 does nothing, while a click landing at 40 000 seeks
            // and publishes.
            if (_dragging || Math.Abs(value - PositionMs) > 250)
                SeekTo(value, publish: true);
        }
    }

    // ------------------------------------------------------------------

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// The leader heartbeat re-publishes state each second. OnAudioStateChanged and UpdateSyncText
    /// start and stop it.
    /// </summary>
    private readonly DispatcherTimer _heartbeat = new() { Interval = TimeSpan.FromMilliseconds(1000) };
    /// <summary>
    /// Holds the spread index in two-page mode and the page offset otherwise. Setting it to -1
    /// forces the next render request.
    /// </summary>
    private int _renderedSpread = -1;

    public PlayerViewModel()
    {
        _timer.Tick += (_, _) => Tick();
        _heartbeat.Tick += (_, _) => PublishState();

        // A replaced book selects its first song with no preferred recording. A changed book only
        // rebuilds, keeping the current song by id.
        Session.BookReplaced += () => { RebuildSongs(); SelectSong(Songs.FirstOrDefault(), null); };
        Session.BookChanged += RebuildSongs;

        Sync.StateReceived += OnSyncState;
        // The text update is posted to the UI thread because it sets bound properties.
        Sync.Changed += () => Dispatcher.UIThread.Post(UpdateSyncText);

        // This writes the field rather than the property, so OnFillDisplayChanged does not run
        // during construction and the setting is not saved straight back.
        _fillDisplay = AppServices.Settings.FillDisplayInPlayer;
        // The overlay timer is one-shot: it stops itself and hides the overlay only while playing.
        // PokeOverlay restarts it.
        _overlayTimer.Tick += (_, _) =>
        {
            _overlayTimer.Stop();
            if (IsPlaying) OverlayVisible = false;
        };

        RebuildSongs();
    }

    /// <summary>Called by the view when this screen becomes visible.</summary>
    public void Activate()
    {
        // This is set first because SelectSong and OnCurrentRecordingChanged only load audio or
        // render while active.
        _active = true;
        Audio.StateChanged += OnAudioStateChanged;
        Audio.MediaEnded += OnMediaEnded;
        Audio.DurationChanged += OnDurationChanged;
        _timer.Start();

        RebuildSongs();
        // The Library may have changed the song's recordings, and the engine may hold another
        // file: the recordings are listed again and the pick is loaded, the current one if it is
        // still there.
        _loaded = false;
        // With _loaded cleared, SelectSong's else-if branch reloads even when the pick equals
        // CurrentRecording.
        SelectSong(CurrentSong ?? Songs.FirstOrDefault(), CurrentRecording);

        _renderedSpread = -1;
        RenderSpreadAsync();
        UpdateSyncText();
        if (FillDisplay)
        {
            AppServices.Main?.SetImmersive(true);
            PokeOverlay();
        }
    }

    public void Deactivate()
    {
        _active = false;
        _timer.Stop();
        _heartbeat.Stop();
        Audio.StateChanged -= OnAudioStateChanged;
        Audio.MediaEnded -= OnMediaEnded;
        Audio.DurationChanged -= OnDurationChanged;
        // Cancelling here stops a pending scheduled Play from firing after the screen is left.
        _scheduledStart?.Cancel();
        // Any error from Pause is ignored so the rest of the teardown still runs. A leader's
        // followers pause with it.
        try { if (Audio.State == PlaybackState.Playing) { Audio.Pause(); PublishState(); } } catch { }
        AppServices.Platform.KeepScreenOn(false);
        _overlayTimer.Stop();
        AppServices.Main?.SetImmersive(false);
    }

    /// <summary>Keep the overlay visible for a few seconds from the latest reason to.</summary>
    public void PokeOverlay()
    {
        // Shows the overlay and restarts the 3-second countdown, but only in fill mode while
        // playing. When paused, the overlay stays until the next change.
        OverlayVisible = true;
        _overlayTimer.Stop();
        if (FillDisplay && IsPlaying) _overlayTimer.Start();
    }

    [RelayCommand]
    private void ToggleFillDisplay() => FillDisplay = !FillDisplay;

    [RelayCommand]
    private void ExitFillDisplay() => FillDisplay = false;

    /// <summary>
    /// The setting is saved on every toggle. Immersive mode is applied only while active, because
    /// Activate applies it when the screen is shown.
    /// </summary>
    partial void OnFillDisplayChanged(bool value)
    {
        AppServices.Settings.FillDisplayInPlayer = value;
        AppServices.Settings.Save();
        OnPropertyChanged(nameof(ShowChrome));
        OnPropertyChanged(nameof(ShowOverlay));
        OnPropertyChanged(nameof(PagesCursor));
        if (_active) AppServices.Main?.SetImmersive(value);
        if (value)
        {
            PokeOverlay();
        }
        else
        {
            _overlayTimer.Stop();
            OverlayVisible = true;
        }
    }

    partial void OnOverlayVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowOverlay));
        OnPropertyChanged(nameof(PagesCursor));
    }

    /// <summary>
    /// A landscape flip changes TwoPages, so the spread is re-rendered with the cache key forced
    /// stale.
    /// </summary>
    partial void OnIsLandscapeChanged(bool value)
    {
        OnPropertyChanged(nameof(TwoPages));
        _renderedSpread = -1;
        RenderSpreadAsync();
    }

    /// <summary>
    /// Starting playback begins the overlay's hide countdown. Pausing stops it and shows the
    /// overlay again.
    /// </summary>
    partial void OnIsPlayingChanged(bool value)
    {
        OnPropertyChanged(nameof(PlayPauseGlyph));
        OnPropertyChanged(nameof(PagesCursor));
        PokeOverlay();
    }

    partial void OnCurrentPageOffsetChanged(int value) => OnPropertyChanged(nameof(PageText));

    partial void OnDurationMsChanged(double value) => OnPropertyChanged(nameof(DurationText));

    // ------------------------------------------------------------------
    // Songs & recordings
    // ------------------------------------------------------------------

    private void RebuildSongs()
    {
        // Refills Songs in page order, then keeps the selection by id. With no current song,
        // neither branch below runs. Recordings are not refreshed here; SelectSong does that.
        string? keep = CurrentSong?.Id;
        Songs.Clear();
        foreach (var s in Session.Book.SongsInPageOrder)
            Songs.Add(s);

        var keepSong = Songs.FirstOrDefault(s => s.Id == keep);
        if (keepSong is null && CurrentSong is not null)
        {
            // The song vanished (deleted).
            CurrentSong = null;
        }
        else if (keepSong is not null && keepSong != CurrentSong)
        {
            // Same song, new instance: switch to it.
            CurrentSong = keepSong;
        }
        OnPropertyChanged(nameof(CanPrevSong));
        OnPropertyChanged(nameof(CanNextSong));
    }

    /// <summary>Select a song and (optionally) a recording, loading the audio.</summary>
    public void SelectSong(Song? song, Recording? recording)
    {
        // This is compared before CurrentSong is overwritten, so a changed song can be told apart
        // from a re-selection.
        bool sameSong = song == CurrentSong;
        CurrentSong = song;

        Recordings.Clear();
        if (song != null)
            foreach (var r in song.Recordings) Recordings.Add(r);
        OnPropertyChanged(nameof(HasMultipleRecordings));

        // Uses the requested recording only if it belongs to this song. Otherwise it falls back to
        // the song's first recording, or null.
        var pick = recording != null && song != null && song.Recordings.Contains(recording)
            ? recording
            : song?.Recordings.FirstOrDefault();

        if (!sameSong)
        {
            // A different song: silence the old track and start from the top.
            _scheduledStart?.Cancel();
            // Pause errors are ignored so switching songs still completes.
            try { Audio.Pause(); } catch { }
            CurrentPageOffset = 0;
            PositionMs = 0;
        }

        // When the pick is unchanged, it reloads only if active and not yet loaded, so
        // re-selecting the loaded recording does not reload it.
        if (pick != CurrentRecording)
            CurrentRecording = pick; // OnCurrentRecordingChanged → LoadRecordingAsync
        else if (_active && !_loaded)
            LoadRecordingAsync(pick);

        // If inactive, the forced render waits for the next Activate.
        _renderedSpread = -1;

        OnPropertyChanged(nameof(HasSong));
        OnPropertyChanged(nameof(SongTitle));
        OnPropertyChanged(nameof(TwoPages));
        OnPropertyChanged(nameof(SongIndex));
        OnPropertyChanged(nameof(CanPrevSong));
        OnPropertyChanged(nameof(CanNextSong));

        if (_active) RenderSpreadAsync();
    }

    partial void OnCurrentRecordingChanged(Recording? value)
    {
        OnPropertyChanged(nameof(HasRecording));
        if (_active) LoadRecordingAsync(value);
    }

    // Loads run one at a time: a newly picked recording waits until the previous load is done.
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    /// <summary>
    /// Each call cancels the previous request through _loadCts, pauses, and then waits on
    /// _loadGate. After every await it checks its own token, so only the newest request writes its
    /// results.
    /// </summary>
    private async Task LoadRecordingAsync(Recording? rec)
    {
        _loadCts?.Cancel();
        var cts = _loadCts = new CancellationTokenSource();

        _loaded = false;
        // This is captured before the pause below, so playback can resume once the new file is
        // ready.
        bool wasPlaying = Audio.State == PlaybackState.Playing;
        try { Audio.Pause(); } catch { }
        IsPlaying = false;

        // This path returns before the gate is taken, so no Release is owed.
        if (rec is null)
        {
            DurationMs = 0;
            StatusText = CurrentSong is null ? "" : "This song has no recording yet.";
            return;
        }

        await _loadGate.WaitAsync();
        try
        {
            if (cts.IsCancellationRequested) return;
            StatusText = $"Loading {rec.Name}…";

            // On failure _loaded stays false, which leaves PlayPause, Stop, SeekTo and PageTap as
            // no-ops.
            if (!await MediaResolver.EnsureResolvedAsync(rec.Source, AppServices.Platform.CacheDir,
                    ct: cts.Token))
            {
                StatusText = $"Audio file not found: {rec.Source.DisplayName}";
                return;
            }
            if (cts.IsCancellationRequested) return;

            string path = rec.Source.ResolvedPath!;
            // The load is skipped if the engine already holds this path (compared
            // case-insensitively). LoadedAudioPath is shared through AppServices, so a file loaded
            // elsewhere is reused.
            if (!Audio.IsLoaded || !string.Equals(AppServices.LoadedAudioPath,
                    path, StringComparison.OrdinalIgnoreCase))
            {
                await Audio.LoadAsync(path, cts.Token);
                AppServices.LoadedAudioPath = path;
            }
            if (cts.IsCancellationRequested) return;

            _loaded = true;
            // Prefers the engine's duration and falls back to the stored one. A positive engine
            // value is written back to the recording.
            DurationMs = Audio.DurationMs > 0 ? Audio.DurationMs : rec.DurationMs;
            if (Audio.DurationMs > 0) rec.DurationMs = Audio.DurationMs;
            StatusText = "";
            // The page comes from the engine's current position and is clamped to the song's
            // pages. Math.Max keeps the upper bound at 0 for a zero-page song, and a null song
            // counts as one page. For example, PageCount 5 and a computed offset of 7 give 4.
            CurrentPageOffset = Math.Clamp(TimingEngine.PageOffsetAt(rec, Audio.PositionMs),
                0, Math.Max(0, (CurrentSong?.PageCount ?? 1) - 1));
            _renderedSpread = -1;
            RenderSpreadAsync();
            // Resumes only if playing before and the recording is still the current one.
            if (wasPlaying && rec == CurrentRecording) Audio.Play();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            StatusText = "Could not load audio: " + ex.Message;
        }
        finally
        {
            // Released in finally so a throwing or cancelled load cannot block later ones.
            _loadGate.Release();
        }
    }

    [RelayCommand]
    private void NextSong()
    {
        int i = SongIndex;
        // Bounds are rechecked here because the command can run without CanNextSong being
        // consulted. Publishing lets followers switch too.
        if (i >= 0 && i < Songs.Count - 1)
        {
            SelectSong(Songs[i + 1], null);
            PublishState();
        }
    }

    [RelayCommand]
    private void PrevSong()
    {
        int i = SongIndex;
        if (i > 0)
        {
            SelectSong(Songs[i - 1], null);
            PublishState();
        }
    }

    [RelayCommand]
    private void SelectRecording(Recording? rec)
    {
        // Keeps the current song and swaps only the recording, then publishes the change.
        if (rec is null || CurrentSong is null) return;
        SelectSong(CurrentSong, rec);
        PublishState();
    }

    // ------------------------------------------------------------------
    // Transport
    // ------------------------------------------------------------------

    // Only ever one deferred start: a new one cancels the previous.
    private CancellationTokenSource? _scheduledStart;

    [RelayCommand]
    private void PlayPause()
    {
        // Does nothing until a recording has loaded.
        if (!_loaded) return;
        if (Audio.State == PlaybackState.Playing)
        {
            _scheduledStart?.Cancel();
            Audio.Pause();
            PublishState();
            return;
        }

        if (IsLeading)
        {
            // Start a fraction in the future so followers can start at the same moment.
            double at = MonoClock.NowMs + 700;
            PublishState(scheduled: true, atLeaderTime: at, playing: true);
            ScheduleLocalPlay(at - MonoClock.NowMs);
        }
        else
        {
            // Not leading: play immediately. A follower publishes nothing, since PublishState
            // returns for non-leaders.
            Audio.Play();
        }
    }

    /// <summary>
    /// One deferred start, cancellable: it both fires later and can be aborted. Shared by
    /// the leader's own start and a follower catching up on play. Cancellable so a remote
    /// play / seek / stop can't play afterwards anyway.
    /// </summary>
    private void ScheduleLocalPlay(double delayMs)
    {
        // The wait runs on the thread pool and Play runs on the UI thread. The token is checked
        // again there because a cancel can arrive between the delay ending and the dispatch. A
        // negative delay is clamped to 0.
        _scheduledStart?.Cancel();
        var cts = _scheduledStart = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, delayMs)), cts.Token);
            }
            catch (OperationCanceledException) { return; /* superseded */ }
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!cts.IsCancellationRequested && _loaded) Audio.Play();
            });
        });
    }

    [RelayCommand]
    private void Stop()
    {
        // Rewinds to 0 and the first page. Tick refreshes the highlight and slider at once rather
        // than on the next 40 ms tick.
        if (!_loaded) return;
        _scheduledStart?.Cancel();
        Audio.Pause();
        Audio.Seek(0);
        PositionMs = 0;
        CurrentPageOffset = 0;
        Tick();
        PublishState();
    }

    [RelayCommand]
    private void Restart() => SeekTo(0, publish: true);

    [RelayCommand]
    private void Nudge(string? ms)
    {
        // The parameter is a string from the view. For example, "-5000" seeks five seconds back
        // from the engine position; text that does not parse is ignored.
        if (double.TryParse(ms, out double d))
            SeekTo(Audio.PositionMs + d, publish: true);
    }

    [ObservableProperty] private bool _showMarkers;

    public void SeekTo(double ms, bool publish)
    {
        if (!_loaded) return;
        // When the duration is unknown (0), the upper bound is ms itself, so only negatives are
        // clamped. For example, -300 becomes 0 and 5000 stays 5000.
        ms = Math.Clamp(ms, 0, DurationMs > 0 ? DurationMs : Math.Max(0, ms));
        Audio.Seek(ms);
        PositionMs = ms;
        // The page follows a seek even while paused, when the timer does not turn pages.
        if (CurrentSong is not null && CurrentRecording is not null)
            CurrentPageOffset = Math.Clamp(TimingEngine.PageOffsetAt(CurrentRecording, ms), 0, CurrentSong.PageCount - 1);
        // Tick runs immediately so the highlight and render follow the seek. Remote-applied seeks
        // pass publish false.
        Tick();
        if (publish) PublishState();
    }

    /// <summary>
    /// While dragging, SliderPosition seeks on every change and Tick stops re-raising it.
    /// </summary>
    public void BeginSliderDrag() => _dragging = true;

    public void EndSliderDrag(double value)
    {
        _dragging = false;
        SeekTo(value, publish: true);
    }

    /// <summary>
    /// A tap on a rendered page. What it does depends on the setting: tap-to-seek (seek to
    /// that timing point) or tap-to-play-pause.
    /// </summary>
    [RelayCommand]
    private void PageTap(PageTap? tap)
    {
        // Ignored without a loaded recording.
        if (tap is null || CurrentSong is null || CurrentRecording is null || !_loaded) return;

        if (!AppServices.Settings.TapToSeekInPlayer)
        {
            PlayPause();
            return;
        }

        // Tag "R" means the right page; any other tag maps to the left page.
        int pageOffset = Equals(tap.Tag, "R") ? RightPageOffset : LeftPageOffset;
        // A tap tagged for a right page that is not shown is dropped.
        if (pageOffset < 0) return;

        double ms = TimingEngine.TimeForTap(CurrentSong, CurrentRecording, pageOffset, tap.X, tap.Y);
        SeekTo(ms, publish: true);
    }

    // ------------------------------------------------------------------
    // Page turning (manual)
    // ------------------------------------------------------------------

    [RelayCommand]
    private void TurnPage(string? direction)
    {
        if (CurrentSong is null) return;
        // Two-page mode turns a whole spread at a time, from the first page of the one shown.
        int step = TwoPages ? 2 : 1;
        // Two-page mode starts from the spread's first page. For example, a spread index of 1
        // gives first 2, so "next" targets 4 and any other direction targets 0.
        int first = TwoPages ? TimingEngine.SpreadIndexForPage(CurrentPageOffset) * 2 : CurrentPageOffset;
        // Math.Max keeps "previous" on the opening pages at 0.
        int target = Math.Max(0, first + (direction == "next" ? step : -step));
        // There is no page after the last one: the position stays where it is.
        if (target >= CurrentSong.PageCount) return;

        // If the recording has timing for that page, jump the audio too: that keeps the
        // "now playing" dot meaningful.
        if (CurrentRecording != null && _loaded && TimingEngine.HasPageTiming(CurrentRecording, target))
        {
            // SeekTo moves the page itself from the new position.
            SeekTo(TimingEngine.PageStartTime(CurrentRecording, target), publish: true);
            return;
        }
        // Without timing only the page moves. While playing, the next Tick turns back to the
        // audio's page.
        CurrentPageOffset = target;
        RenderSpreadAsync();
    }

    // ------------------------------------------------------------------
    // AudioPlayer callbacks (fire on an audio thread)
    // ------------------------------------------------------------------

    private void OnAudioStateChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        IsPlaying = Audio.State == PlaybackState.Playing;
        OnPropertyChanged(nameof(PlayPauseGlyph));
        // Keeps the screen awake only while playing.
        AppServices.Platform.KeepScreenOn(IsPlaying);

        if (IsLeading)
        {
            if (IsPlaying) _heartbeat.Start(); else _heartbeat.Stop();
        }
    });

    private void OnDurationChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        // Non-positive durations are ignored, so a known value is not wiped.
        if (Audio.DurationMs <= 0) return;
        DurationMs = Audio.DurationMs;
        if (CurrentRecording != null) CurrentRecording.DurationMs = DurationMs;
        OnPropertyChanged(nameof(DurationText));
    });

    /// <summary>
    /// The heartbeat stops and one final state is published, so followers see playback ended.
    /// </summary>
    private void OnMediaEnded(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        IsPlaying = false;
        OnPropertyChanged(nameof(PlayPauseGlyph));
        _heartbeat.Stop();
        PublishState();
    });

    // ------------------------------------------------------------------
    // The 40 ms loop: sync position, move the dots, ask for a different page when needed.
    // ------------------------------------------------------------------

    private bool _active;
    private bool _loaded;
    private bool _dragging;
    /// <summary>
    /// The song id followed by "/2" or "/1". A change of song or page mode forces a render even at
    /// the same spread index.
    /// </summary>
    private string? _renderedSongKey;
    /// <summary>
    /// Every 25th tick (about a second) refreshes the sync text while a follower's clock is
    /// unsynced, so the 6-second hint can appear.
    /// </summary>
    private int _ticks;
    private CancellationTokenSource? _loadCts;

    /// <summary>
    /// A follower corrects its position only when it is more than this far from the leader.
    /// </summary>
    private const double DriftToleranceMs = 180;

    private void Tick()
    {
        // Stop and SeekTo also call this, and it does nothing while the screen is hidden.
        if (!_active) return;
        if (_loaded) PositionMs = Audio.PositionMs;
        if (++_ticks % 25 == 0 && IsFollowing && !Sync.ClockSynced) UpdateSyncText();

        OnPropertyChanged(nameof(PositionText));
        if (!_dragging) OnPropertyChanged(nameof(SliderPosition));

        if (CurrentSong is null || CurrentRecording is null) return;

        // Paging follows the audio while it plays.
        if (_loaded && IsPlaying)
        {
            int wanted = Math.Clamp(TimingEngine.PageOffsetAt(CurrentRecording, PositionMs),
                0, CurrentSong.PageCount - 1);
            if (wanted != CurrentPageOffset)
                CurrentPageOffset = wanted;
        }

        int spread = TwoPages ? TimingEngine.SpreadIndexForPage(CurrentPageOffset) : CurrentPageOffset;
        string key = CurrentSong.Id + "/" + (TwoPages ? "2" : "1");
        // RenderSpreadAsync stores spread and key synchronously, so each change triggers one
        // request, not one per tick.
        if (spread != _renderedSpread || key != _renderedSongKey)
            RenderSpreadAsync();

        var hl = TimingEngine.HighlightAt(CurrentSong, CurrentRecording, PositionMs);
        // The highlight goes to whichever slot shows its page; both slots clear when there is
        // none.
        LeftHighlight = hl?.PageOffset == LeftPageOffset ? hl : null;
        RightHighlight = hl?.PageOffset == RightPageOffset ? hl : null;
    }

    public void SetViewport(double width, double height, double scale)
    {
        // Zero or negative sizes are ignored.
        if (width <= 0 || height <= 0) return;
        // Re-renders only for size changes over 32 px or scale changes over 0.01, so small resizes
        // reuse the bitmaps. A landscape flip still re-renders through OnIsLandscapeChanged.
        bool bigger = Math.Abs(width - ViewportWidth) > 32 || Math.Abs(height - ViewportHeight) > 32
            || Math.Abs(scale - RenderScale) > 0.01;
        ViewportWidth = width;
        ViewportHeight = height;
        RenderScale = scale;
        IsLandscape = width > height;
        if (bigger)
        {
            _renderedSpread = -1;
            RenderSpreadAsync();
        }
    }

    /// <summary>
    /// Callers do not await this. It records the spread and key before awaiting, so a later call
    /// supersedes it, and after decoding it drops its result if anything changed. All exceptions
    /// are caught.
    /// </summary>
    private async Task RenderSpreadAsync()
    {
        var song = CurrentSong;
        if (song is null)
        {
            // With no song, both slots are cleared and the labels updated.
            LeftPage = null;
            RightPage = null;
            LeftPageOffset = -1;
            RightPageOffset = -1;
            OnPropertyChanged(nameof(HasRightPage));
            OnPropertyChanged(nameof(LeftLabel));
            return;
        }

        bool two = TwoPages;
        int[] pages = TimingEngine.VisiblePages(CurrentPageOffset, song.PageCount, two);
        int spread = two ? TimingEngine.SpreadIndexForPage(CurrentPageOffset) : CurrentPageOffset;
        _renderedSpread = spread;
        string key = song.Id + "/" + (two ? "2" : "1");
        _renderedSongKey = key;

        // Each page gets half the width in two-page mode. For example, 1600x900 at scale 2 gives
        // maxW 1600 and maxH 1800.
        int maxW = (int)(ViewportWidth * RenderScale / (two ? 2 : 1));
        int maxH = (int)(ViewportHeight * RenderScale);
        var book = Session.Book;

        try
        {
            // Song offsets are turned into book pages by adding StartPage.
            var left = await AppServices.Pages.RenderAsync(book, song.StartPage + pages[0], maxW, maxH);
            Bitmap? right = pages.Length > 1
                ? await AppServices.Pages.RenderAsync(book, song.StartPage + pages[1], maxW, maxH)
                : null;

            // A newer spread, or the other page mode, may have been requested while we decoded.
            if (_renderedSpread != spread || _renderedSongKey != key || song != CurrentSong) return;

            LeftPage = left;
            RightPage = right;
            LeftPageOffset = pages[0];
            RightPageOffset = pages.Length > 1 ? pages[1] : -1;
            RefreshMarkers();
            OnPropertyChanged(nameof(HasRightPage));
            OnPropertyChanged(nameof(PageText));
            OnPropertyChanged(nameof(LeftLabel));
            OnPropertyChanged(nameof(RightLabel));

            // Warm the cache for the next spread so the next turn doesn't hitch.
            int first = two ? (spread + 1) * 2 : CurrentPageOffset + 1;
            for (int i = 0; i < (two ? 2 : 1); i++)
            {
                int page = first + i;
                if (page < song.PageCount)
                    _ = AppServices.Pages.RenderAsync(book, song.StartPage + page, maxW, maxH);
            }
        }
        catch
        {
            // A failed render leaves the previous spread up.
        }
    }

    /// <summary>
    /// Markers on neither visible page are left out. Both lists are rebuilt on every completed
    /// render.
    /// </summary>
    private void RefreshMarkers()
    {
        LeftMarkers.Clear();
        RightMarkers.Clear();
        if (CurrentRecording is null) return;
        foreach (var m in CurrentRecording.Markers)
        {
            if (m.PageOffset == LeftPageOffset) LeftMarkers.Add(m);
            else if (m.PageOffset == RightPageOffset) RightMarkers.Add(m);
        }
    }

    // ------------------------------------------------------------------
    // Sync
    // ------------------------------------------------------------------

    private void UpdateSyncText()
    {
        OnPropertyChanged(nameof(IsLeading));
        OnPropertyChanged(nameof(IsFollowing));
        // Half the round trip is shown as the error, e.g. RttMs 24 gives ±12. A follower with no
        // clock reply after 6 seconds sees the firewall hint instead.
        SyncText = Sync.Role switch
        {
            SyncRole.Leader => "Leading sync",
            SyncRole.Follower => Sync.ClockSynced
                ? $"Following {Sync.Leader?.Name ?? "leader"} (±{Sync.RttMs / 2:0} ms)"
                : (DateTime.UtcNow - Sync.FollowingSince).TotalSeconds > 6
                    ? $"Following {Sync.Leader?.Name ?? "leader"} – no clock reply yet; both firewalls must allow inbound UDP {LanBus.DiscoveryPort}"
                    : $"Following {Sync.Leader?.Name ?? "leader"} (syncing clock…)",
            _ => "",
        };

        // Leaders re-publish once a second while playing.
        if (IsLeading && IsPlaying) _heartbeat.Start(); else _heartbeat.Stop();
    }

    /// <summary>Leader only: describe what we're doing and when.</summary>
    private void PublishState(bool scheduled = false, double atLeaderTime = 0, bool? playing = null)
    {
        // Only a leader publishes, and never while a remote state is being applied.
        if (!IsLeading || _applyingRemote) return;

        var state = new SyncState
        {
            BookId = Session.Book.Id,
            BookTitle = Session.Book.Title,
            SongId = CurrentSong?.Id,
            SongTitle = CurrentSong?.Title,
            SongIndex = SongIndex,
            RecordingId = CurrentRecording?.Id,
            RecordingName = CurrentRecording?.Name,
            IsPlaying = playing ?? Audio.State == PlaybackState.Playing,
            PositionMs = _loaded ? Audio.PositionMs : 0,
            AtLeaderTimeMs = scheduled ? atLeaderTime : MonoClock.NowMs,
        };

        // Not awaited; the publish runs on its own.
        Sync.PublishAsync(state);
    }

    /// <summary>
    /// Runs on the UI thread, and only a follower acts. It switches the main view to this screen
    /// first so the state is applied where it shows.
    /// </summary>
    private void OnSyncState(SyncState state, double localAtMs) => Dispatcher.UIThread.Post(() =>
    {
        if (Sync.Role != SyncRole.Follower) return;

        // A follower isn't stranded on another page when the leader plays something; the
        // code below picks the right song and recording out.
        if (AppServices.Main is { } main && main.CurrentView != this)
            main.NavigateTo(this);

        _ = ApplyRemoteStateAsync(state, localAtMs);
    });

    private async Task ApplyRemoteStateAsync(SyncState state, double localAtMs)
    {
        _applyingRemote = true;
        try
        {
            // Match by id first, then by title, then by position in the book.
            var song = Songs.FirstOrDefault(s => s.Id == state.SongId)
                       ?? Songs.FirstOrDefault(s => string.Equals(s.Title, state.SongTitle, StringComparison.OrdinalIgnoreCase))
                       ?? (state.SongIndex >= 0 && state.SongIndex < Songs.Count ? Songs[state.SongIndex] : null);

            if (song is null)
            {
                StatusText = $"Leader is playing \"{state.SongTitle}\" which is not in this book.";
                return;
            }

            // A recording missing by id is matched by name, else the song's first one is used.
            var rec = song.Recordings.FirstOrDefault(r => r.Id == state.RecordingId)
                      ?? song.Recordings.FirstOrDefault(r => string.Equals(r.Name, state.RecordingName, StringComparison.OrdinalIgnoreCase))
                      ?? song.Recordings.FirstOrDefault();

            if (song != CurrentSong || rec != CurrentRecording || !_loaded)
            {
                SelectSong(song, rec);
                // Wait for LoadRecordingAsync to finish rather than racing it; 8 s bounds the wait.
                for (int waited = 0; !_loaded && waited < 8_000 && CurrentRecording == rec; waited += 50)
                    await Task.Delay(50);
                // Nothing loaded: never call Pause/Seek on an engine with no source.
                if (!_loaded) return;
            }
            // Any pending start is cancelled before the new plan is applied.
            _scheduledStart?.Cancel();

            var plan = SyncMath.Plan(state, localAtMs, MonoClock.NowMs, DurationMs);

            // Pause also seeks, but only when off by more than DriftToleranceMs.
            if (plan.Action == SyncAction.Pause)
            {
                if (Audio.State == PlaybackState.Playing) Audio.Pause();
                if (Math.Abs(Audio.PositionMs - plan.PositionMs) > DriftToleranceMs)
                    SeekTo(plan.PositionMs, publish: false);
            }
            else if (plan.Action == SyncAction.StartAt)
            {
                // StartAt seeks while paused, then plays after the plan's delay, in step with the
                // leader's scheduled start.
                if (Audio.State == PlaybackState.Playing) Audio.Pause();
                SeekTo(plan.PositionMs, publish: false);
                ScheduleLocalPlay(plan.DelayMs);
            }
            else if (plan.Action == SyncAction.PlayFrom)
            {
                if (Audio.State != PlaybackState.Playing)
                {
                    // The seek target is 30 ms past the plan, e.g. 12 000 becomes 12 030.
                    SeekTo(plan.PositionMs + 30, publish: false);
                    Audio.Play();
                }
                else if (Math.Abs(Audio.PositionMs - plan.PositionMs) > DriftToleranceMs)
                {
                    SeekTo(plan.PositionMs + 30, publish: false);
                }
            }
        }
        finally
        {
            // Cleared in finally, so every early return above also resets it.
            _applyingRemote = false;
        }
    }

    /// <summary>
    /// True while ApplyRemoteStateAsync runs, so PublishState stays silent.
    /// </summary>
    private bool _applyingRemote;

    // Full-screen overlay state. Only used when FillDisplay is on.
    private readonly DispatcherTimer _overlayTimer = new() { Interval = TimeSpan.FromSeconds(3) };
}
