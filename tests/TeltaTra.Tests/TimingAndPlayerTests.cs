/*
 * Tests drive the timing editor and the Player view models, and at times their views or a shown
 * MainWindow, on a book built by ThreePageSong. That book has a three-page PDF, one song and a
 * six-second WAV, and with timed set, pages 1 and 2 start at 2 s and 4 s and there are two
 * markers. OpenEditor and OpenPlayer go through the Library's commands and wait for a known
 * duration and an idle status, so later commands act on loaded audio. The app's view models are
 * shared, so tests finish by going back to the Library and putting back the settings they changed.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Avalonia.Input;
using TeltaTra.App.Controls;
using TeltaTra.App.Services;
using TeltaTra.App.ViewModels;
using TeltaTra.App.Views;
using TeltaTra.Core.Audio;
using TeltaTra.Core.Models;
using Xunit;
using static TeltaTra.Tests.TestApp;

namespace TeltaTra.Tests;

/// <summary>The timing editor and the player on a three-page song with a real WAV, through LibVLC.</summary>
[Collection("App")]
public class TimingAndPlayerTests
{
    private static MainViewModel Main => AppServices.Main!;
    private static LibraryViewModel Lib => Main.Library;

    /// <summary>A book with a three-page song and a six-second recording, selected in the Library.</summary>
    private static async Task<Song> ThreePageSong(bool timed = false)
    {
        AppServices.Storage = Picker.Provider;
        Main.NavigateTo(Lib);
        // Replacing the session with an empty book keeps earlier tests' books out of this one.
        AppServices.Session.Replace(new Book(), null);
        string dir = NewFolder();
        await Lib.AddPdfSourceAsync(MediaSource.FromFile(TestFiles.Pdf(Path.Combine(dir, "Song.pdf"), 3)));
        var song = AppServices.Session.Book.AddSongAt(0, "Three pages");
        Lib.AddRecordingSource(song, MediaSource.FromFile(TestFiles.Wav(Path.Combine(dir, "take.wav"), 6)));
        var rec = song.Recordings[0];
        if (timed)
        {
            // Page offset 1 starts at 2000 ms and page 2 at 4000 ms. The markers sit at 300 ms (Y
            // 0.2) on page 0 and at 2200 ms (Y 0.6) on page 1, values the Player tests check.
            rec.PageTimings.Add(new PageTiming { PageOffset = 1, TimeMs = 2000 });
            rec.PageTimings.Add(new PageTiming { PageOffset = 2, TimeMs = 4000 });
            rec.Markers.Add(new TimeMarker { PageOffset = 0, TimeMs = 300, X = 0.1, Y = 0.2 });
            rec.Markers.Add(new TimeMarker { PageOffset = 1, TimeMs = 2200, X = 0.1, Y = 0.6 });
        }
        // Selecting the only song gives the Library's EditTiming and PlaySong commands a song to
        // act on.
        Lib.SelectedSong = Lib.Songs.Single();
        return song;
    }

    private static async Task<TimingEditorViewModel> OpenEditor()
    {
        Lib.EditTimingCommand.Execute(null);
        var editor = Assert.IsType<TimingEditorViewModel>(Main.CurrentView);
        // Waits until the editor knows the duration and shows its IntroText, which means the
        // recording is loaded.
        await Until(() => editor.DurationMs > 0 && editor.StatusText == editor.IntroText);
        return editor;
    }

    [AvaloniaFact]
    public async Task Editor_transport_plays_pauses_nudges_and_seeks()
    {
        await ThreePageSong();
        // A real window is shown so the duration text the editor renders can be found in the
        // visual tree.
        var window = new MainWindow { DataContext = Main };
        window.Show();
        // The player loads the file first, so the editor finds it loaded and learns no new duration.
        await OpenPlayer();
        Main.NavigateTo(Lib);
        var ed = await OpenEditor();
        // RunJobs flushes pending dispatcher work so the bindings have updated before the search.
        // "0:06.0" is the six-second length in m:ss.f form.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "0:06.0");
        window.Close();

        ed.PlayPauseCommand.Execute(null);
        // The position must pass 300 ms, which proves playback is actually advancing.
        await Until(() => ed.IsPlaying && ed.PositionMs > 300);
        ed.PlayPauseCommand.Execute(null);
        await Until(() => !ed.IsPlaying);
        double paused = AppServices.Audio.PositionMs;
        // Nudge takes a signed millisecond string. From the paused position p it lands at p +
        // 1000, within 1 ms.
        ed.NudgeCommand.Execute("1000");
        Assert.Equal(paused + 1000, ed.PositionMs, 1d);
        // Setting the slider seeks at once, so 4000 shows as "0:04.0".
        ed.SliderPosition = 4000;
        Assert.Equal(4000, ed.PositionMs);
        Assert.Equal("0:04.0", ed.PositionText);
        ed.StopCommand.Execute(null);
        Assert.Equal(0, ed.PositionMs);
        ed.BackCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task Page_starts_are_set_now_cleared_and_gone_to()
    {
        var song = await ThreePageSong();
        var ed = await OpenEditor();
        var rec = song.Recordings[0];

        ed.Seek(1500);
        // At 1500 ms this sets page 1's start to 1500 and moves the editor to page 1.
        ed.NextPageNowCommand.Execute(null);
        Assert.Equal(1, ed.PageOffset);
        Assert.Equal(1500, TimingEngine(rec, 1));

        // Key N does the same on the editor's view.
        var view = new TimingEditorView { DataContext = ed };
        ed.Seek(3200);
        // Key N raised on the view moves on to page 2 and sets its start at 3200.
        view.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.N });
        Assert.Equal((2, 3200d), (ed.PageOffset, TimingEngine(rec, 2)));

        ed.Seek(3500);
        // Setting page 2's start again overwrites 3200 with 3500, shown as "0:03.5". Clearing it
        // then removes the timing entirely.
        ed.SetPageStartNowCommand.Execute(ed.PageTimings[2]);
        Assert.Equal("0:03.5", ed.PageTimings[2].TimeText);
        ed.ClearPageStartCommand.Execute(ed.PageTimings[2]);
        Assert.False(ed.PageTimings[2].HasTiming);
        // Going to page 1 seeks to its start, 1500.
        ed.GoToPageCommand.Execute(ed.PageTimings[1]);
        Assert.Equal((1, 1500d), (ed.PageOffset, ed.PositionMs));

        ed.BackCommand.Execute(null);
        Assert.Same(Lib, Main.CurrentView);
        // The edits left the session dirty.
        Assert.True(AppServices.Session.IsDirty);

        // Single throws if the page has no start or more than one.
        static double TimingEngine(Recording r, int page) => r.PageTimings.Single(t => t.PageOffset == page).TimeMs;
    }

    [AvaloniaFact]
    public async Task Markers_are_added_selected_moved_retimed_and_deleted()
    {
        var song = await ThreePageSong();
        var ed = await OpenEditor();
        var rec = song.Recordings[0];
        // "R" taps refer to the right page, so the test waits until page 1 is shown there.
        await Until(() => ed.RightPageOffset == 1);

        ed.Seek(1000);
        // A tap without a MarkerId adds a marker at the current time, 1000 ms on page 0.
        ed.PageTapCommand.Execute(new PageTap { X = 0.2, Y = 0.3, Tag = "L" });
        // A tap on the right page, which has no start yet, also sets that page's start.
        ed.Seek(2500);
        ed.PageTapCommand.Execute(new PageTap { X = 0.5, Y = 0.5, Tag = "R" });
        Assert.Equal(new[] { (0, 1000d), (1, 2500d) }, rec.Markers.Select(m => (m.PageOffset, m.TimeMs)));
        Assert.Equal(2500, rec.PageTimings.Single(t => t.PageOffset == 1).TimeMs);

        var first = rec.Markers[0];
        // A tap that carries an existing MarkerId selects that marker and seeks to its time, 1000,
        // instead of adding a new one.
        ed.PageTapCommand.Execute(new PageTap { X = first.X, Y = first.Y, Tag = "L", MarkerId = first.Id });
        Assert.Equal((first.Id, 1000d), (ed.SelectedMarkerId, ed.PositionMs));
        ed.MarkerMovedCommand.Execute(new PageTap { X = 0.7, Y = 0.4, Tag = "L", MarkerId = first.Id });
        Assert.Equal((0.7, 0.4), (first.X, first.Y));

        ed.Seek(1200);
        // Retimes the first marker from 1000 to the current 1200.
        ed.SetMarkerTimeNowCommand.Execute(ed.Markers[0]);
        Assert.Equal(1200, first.TimeMs);
        // Playing from 1300 is past the marker's 1200, so it becomes current and the left page
        // shows a highlight.
        ed.Seek(1300);
        ed.PlayPauseCommand.Execute(null);
        await Until(() => ed.LeftHighlight is not null && ed.Markers[0].IsCurrent);
        ed.PlayPauseCommand.Execute(null);
        // Changing HighlightHeight updates the existing highlight straight away.
        ed.HighlightHeight = 0.2;
        Assert.Equal(0.2, ed.LeftHighlight!.Value.Height, 6);

        // With "Tap seeks" a tap seeks to that spot instead of adding a marker.
        ed.TapAddsMarker = false;
        // With marker adding off, the tap seeks to 2500, the right page's start, and the marker
        // count stays 2.
        ed.PageTapCommand.Execute(new PageTap { X = 0.6, Y = 0.5, Tag = "R" });
        Assert.Equal(2500, ed.PositionMs);
        Assert.Equal(2, rec.Markers.Count);

        ed.DeleteMarkerCommand.Execute(ed.Markers[0]);
        Assert.Single(rec.Markers);
        // Clearing asks first, so the command is started before the dialog is pressed.
        var clear = ed.ClearMarkersCommand.ExecuteAsync(null);
        (await Dialog("Clear markers")).Press("Delete");
        await clear;
        Assert.Empty(rec.Markers);
        ed.BackCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task Edit_timing_needs_a_recording_whose_file_is_there()
    {
        var song = await ThreePageSong();
        // The file is deleted and ResolvedPath cleared, so the recording exists but its file is
        // not found.
        File.Delete(song.Recordings[0].Source.Path!);
        song.Recordings[0].Source.ResolvedPath = null;
        AppServices.Session.MarkDirty();
        Lib.EditTimingCommand.Execute(null);
        (await Dialog("File missing")).Press("OK");

        song.Recordings.Clear();
        AppServices.Session.MarkDirty();
        // With no recordings left, the "No recording yet" dialog appears and the Library stays the
        // current view.
        Lib.EditTimingCommand.Execute(null);
        (await Dialog("No recording yet")).Press("OK");
        Assert.Same(Lib, Main.CurrentView);
    }

    private static async Task<PlayerViewModel> OpenPlayer()
    {
        Lib.PlaySongCommand.Execute(null);
        var player = Assert.IsType<PlayerViewModel>(Main.CurrentView);
        // An empty StatusText together with a known duration means the Player has loaded the file.
        await Until(() => player.DurationMs > 0 && player.StatusText == "");
        return player;
    }

    [AvaloniaFact]
    public async Task Player_turns_pages_and_moves_the_highlight_while_playing()
    {
        await ThreePageSong(timed: true);
        var p = await OpenPlayer();
        // A portrait 900×1600 viewport at scale 1 shows one page.
        p.SetViewport(900, 1600, 1);
        await Until(() => p.LeftPage is not null && !p.HasRightPage);

        p.PlayPauseCommand.Execute(null);
        await Until(() => p.IsPlaying && p.LeftHighlight is not null);
        // Near the start the 300 ms marker is highlighted at its X of 0.1.
        Assert.Equal(0.1, p.LeftHighlight!.Value.X1);
        await Until(() => p.CurrentPageOffset == 1 && p.LeftPageOffset == 1 && p.LeftHighlight?.PageOffset == 1);
        // After 2000 ms the page turns, and the highlight is centred on the 2200 ms marker: Y1 +
        // Height/2 = 0.6.
        Assert.Equal(0.6, p.LeftHighlight!.Value.Y1 + p.LeftHighlight.Value.Height / 2, 6);
        p.PlayPauseCommand.Execute(null);
        await Until(() => !p.IsPlaying);

        // Landscape shows two pages side by side.
        p.SetViewport(1600, 900, 1);
        // In a landscape viewport pages 0 and 1 sit side by side.
        await Until(() => p.HasRightPage && p.LeftPageOffset == 0 && p.RightPageOffset == 1);

        p.SliderPosition = 4500;
        // 4500 is past page 2's start at 4000, so page 2 is current.
        Assert.Equal((4500d, 2), (p.PositionMs, p.CurrentPageOffset));
        // ▶ on the last spread leaves the position where it is.
        p.TurnPageCommand.Execute("next");
        Assert.Equal(4500, p.PositionMs);
        // From 4500, −5000 clamps at 0, and +5000 then lands at 5000, inside the six-second
        // length.
        p.NudgeCommand.Execute("-5000");
        Assert.Equal(0, p.PositionMs);
        p.NudgeCommand.Execute("5000");
        Assert.Equal(5000, p.PositionMs);
        p.RestartCommand.Execute(null);
        Assert.Equal(0, p.PositionMs);
        p.SliderPosition = 3000;
        // Stop resets the position to 0 and the page to the first one.
        p.StopCommand.Execute(null);
        Assert.Equal((0d, 0), (p.PositionMs, p.CurrentPageOffset));
        Main.NavigateTo(Lib);
    }

    [AvaloniaFact]
    public async Task Player_taps_seek_or_play_and_pages_songs_and_recordings_change_by_hand()
    {
        var song = await ThreePageSong(timed: true);
        var second = AppServices.Session.Book.AddSongAt(2, "Last page");
        // A second recording of the same file lets the recording choice be switched.
        var other = new Recording { Name = "Other", Source = MediaSource.FromFile(song.Recordings[0].Source.Path!) };
        song.Recordings.Add(other);
        AppServices.Session.MarkDirty();
        Lib.SelectedSong = Lib.Songs.First(s => s.Song == song);
        var p = await OpenPlayer();
        p.SetViewport(900, 1600, 1);

        p.PageTapCommand.Execute(new PageTap { X = 0.5, Y = 0.2, Tag = "L" });
        // A tap at Y 0.2, the height of the 300 ms marker, seeks to 300.
        Assert.Equal(300, p.PositionMs);
        // With seeking off, taps toggle play and pause. The setting is put back afterwards because
        // Settings is shared.
        AppServices.Settings.TapToSeekInPlayer = false;
        p.PageTapCommand.Execute(new PageTap { X = 0.5, Y = 0.2, Tag = "L" });
        Assert.Equal(PlaybackState.Playing, AppServices.Audio.State);
        p.PageTapCommand.Execute(new PageTap { X = 0.5, Y = 0.2, Tag = "L" });
        Assert.Equal(PlaybackState.Paused, AppServices.Audio.State);
        AppServices.Settings.TapToSeekInPlayer = true;

        // Pages turn by hand with the buttons and PageUp/PageDown; a timed page seeks to its start.
        var view = new PlayerView { DataContext = p };
        p.TurnPageCommand.Execute("next");
        // Page 1 has a start, so turning to it seeks to 2000.
        Assert.Equal((1, 2000d), (p.CurrentPageOffset, p.PositionMs));
        view.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.PageUp });
        Assert.Equal(0, p.CurrentPageOffset);

        // Key N in the Player goes to the next song, and PrevSong goes back.
        view.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.N });
        Assert.Same(second, p.CurrentSong);
        p.PrevSongCommand.Execute(null);
        Assert.Same(song, p.CurrentSong);

        // The recording is chosen in the Player's list, as the view's ComboBox does.
        p.CurrentRecording = other;
        Assert.True(p.HasMultipleRecordings);
        // Switching recordings reloads audio, so the test waits for the status to clear.
        await Until(() => p.StatusText == "");

        // The Library removes the current recording and adds another: the Player lists them as
        // they are now and falls back to the song's first.
        Main.NavigateTo(Lib);
        song.Recordings.Remove(other);
        var third = new Recording { Name = "Third", Source = other.Source };
        song.Recordings.Add(third);
        AppServices.Session.MarkDirty();
        // Returning to the Player rereads the song's recordings. The removed one is gone, so it
        // falls back to the first.
        Main.NavigateTo(p);
        Assert.Equal(song.Recordings, p.Recordings);
        Assert.Same(song.Recordings[0], p.CurrentRecording);
        Main.NavigateTo(Lib);
    }

    [AvaloniaFact]
    public async Task Full_display_hides_the_bars_and_shows_the_overlay_on_a_move()
    {
        await ThreePageSong(timed: true);
        var p = await OpenPlayer();
        var window = new MainWindow { DataContext = Main };
        window.Show();

        // F11 on the window enters full display: the bars hide, the app goes immersive, and the
        // overlay shows.
        window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.F11 });
        Assert.True(p.FillDisplay);
        Assert.False(p.ShowChrome);
        Assert.True(Main.IsImmersive);
        Assert.True(p.ShowOverlay);

        p.PlayPauseCommand.Execute(null);
        // While playing, the overlay hides by itself within 6 s. PokeOverlay shows it again.
        await Until(() => !p.ShowOverlay, 6000);
        p.PokeOverlay();
        Assert.True(p.ShowOverlay);
        p.PlayPauseCommand.Execute(null);

        // Escape leaves full display but keeps the Player as the current view.
        window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
        Assert.False(p.FillDisplay);
        Assert.True(p.ShowChrome);
        Assert.False(Main.IsImmersive);
        Assert.Same(p, Main.CurrentView);
        window.Close();
        Main.NavigateTo(Lib);
    }
}
