/*
 * Start-up smoke tests. One shows the main window on the shared main view model, steps through the
 * library, player, share and about tabs, and checks that each view appears in the visual tree. The
 * other drives the LibVLC player through a pause issued before the engine reports playing,
 * playback to the end, and a load of a missing file.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using TeltaTra.App.Services;
using TeltaTra.App.Views;
using TeltaTra.Core.Audio;
using TeltaTra.Desktop;
using Xunit;

namespace TeltaTra.Tests;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so these tests can share the
/// application's static state.
/// </summary>
[Collection("App")]
public class AppStartTests
{
    [AvaloniaFact]
    public void Starts_on_the_library_and_opens_every_tab()
    {
        var main = AppServices.Main!;
        var window = new MainWindow { DataContext = main };
        window.Show();
        main.ShowLibraryCommand.Execute(null);
        // Running the queued dispatcher jobs lets the window build its content before the visual
        // tree is searched; each tab switch below repeats this for the same reason.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        var library = window.GetVisualDescendants().OfType<LibraryView>().Single();
        // Finding the add-PDF button inside the LibraryView shows that the library tab, not just
        // some view, is the one displayed.
        Assert.Contains(library.GetVisualDescendants().OfType<Button>(), b => Equals(b.Content, "📄 Add PDF…"));
        // The file pickers are the window's, and the remembered books are listed though the last is gone.
        Assert.Same(window.StorageProvider, AppServices.Storage);
        Assert.Contains(main.Library.RecentBooks, r => r.Path == TestApp.GoneBook);

        main.ShowPlayerCommand.Execute(null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Single(window.GetVisualDescendants().OfType<PlayerView>());
        main.ShowShareCommand.Execute(null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Single(window.GetVisualDescendants().OfType<ShareView>());
        main.ShowAboutCommand.Execute(null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Single(window.GetVisualDescendants().OfType<AboutView>());
        main.ShowLibraryCommand.Execute(null);
        window.Close();
        // Showing the window left the window's own provider in the shared storage slot, as
        // asserted above, so the test picker's provider is put there for later tests in the
        // collection.
        AppServices.Storage = TestApp.Picker.Provider;
    }
}

public class AudioPlayerTests
{
    [Fact]
    public async Task A_pause_at_once_holds_the_end_stops_and_a_missing_file_is_refused()
    {
        string wav = TestFiles.Wav(Path.Combine(TestApp.NewFolder(), "tone.wav"), 1);
        using var player = new VlcAudioPlayer();
        // The test goes on off LibVLC's event thread, which must not call back into LibVLC.
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        player.MediaEnded += (_, _) => ended.TrySetResult();

        await player.LoadAsync(wav);
        // Paused before the engine reports that it plays: the position holds.
        player.Play();
        player.Pause();
        double held = player.PositionMs;
        await Task.Delay(400);
        Assert.Equal(held, player.PositionMs);
        player.Play();
        // EndReached sets the state to Stopped before it raises MediaEnded, so the state is
        // already Stopped once this wait ends.
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(PlaybackState.Stopped, player.State);
        // LoadAsync checks that the file exists before it stops the engine or touches the current
        // media, so the refusal comes before any engine work.
        await Assert.ThrowsAsync<FileNotFoundException>(() => player.LoadAsync(wav + ".missing"));
    }
}
