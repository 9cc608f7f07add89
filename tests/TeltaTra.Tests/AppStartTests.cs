using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using TeltaTra.App.Services;
using TeltaTra.App.ViewModels;
using TeltaTra.App.Views;
using TeltaTra.Core.Audio;
using TeltaTra.Desktop;
using Xunit;

namespace TeltaTra.Tests;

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
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        var library = window.GetVisualDescendants().OfType<LibraryView>().Single();
        Assert.Contains(library.GetVisualDescendants().OfType<Button>(), b => Equals(b.Content, "📄 Add PDF…"));
        Assert.NotNull(AppServices.Storage);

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
        AppServices.Storage = TestApp.Picker.Provider;
    }
}

public class AudioPlayerTests
{
    [Fact]
    public async Task Plays_a_wav_and_ends()
    {
        string wav = TestFiles.Wav(Path.Combine(TestApp.NewFolder(), "tone.wav"), 1.5);
        using var player = new VlcAudioPlayer();
        var ended = new TaskCompletionSource();
        player.MediaEnded += (_, _) => ended.TrySetResult();

        await player.LoadAsync(wav);
        Assert.InRange(player.DurationMs, 1400, 1600);
        player.Play();
        Assert.Equal(PlaybackState.Playing, player.State);
        await Task.Delay(600);
        Assert.InRange(player.PositionMs, 200, 1500);
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(PlaybackState.Stopped, player.State);
        await Assert.ThrowsAsync<FileNotFoundException>(() => player.LoadAsync(wav + ".missing"));
    }
}
