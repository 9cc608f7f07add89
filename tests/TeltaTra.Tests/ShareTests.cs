/*
 * Tests drive the app's Share screen against a second network stack in the same process, built by
 * Remote, which announces on the loopback broadcast address and takes transfers on its own port.
 * Each test makes a Remote and waits with Listed until the app's Share list shows it. SeenBy does
 * the reverse, waiting until the Remote's bus sees this app, optionally with a condition on what
 * it announced. SomeBook writes a one-song book package for the transfer tests, and Dialog answers
 * the app's questions while a send or request is still pending. All tests share the AppServices
 * singletons, so a test that changes a setting, such as PeerTimeout or NetworkEnabled, sets it
 * back before it ends.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using TeltaTra.App.Services;
using TeltaTra.App.ViewModels;
using TeltaTra.Core.Audio;
using TeltaTra.Core.Models;
using TeltaTra.Core.Networking;
using TeltaTra.Core.Packaging;
using Xunit;
using static TeltaTra.Tests.TestApp;

namespace TeltaTra.Tests;

/// <summary>
/// The Share screen against another device on this machine: a second instance's network stack
/// (LanBus, TransferService, SyncService) on 127.255.255.255 and 127.0.0.1.
/// </summary>
[Collection("App")]
public class ShareTests
{
    /// <summary>
    /// Every test in the "App" collection uses this same view model, and xUnit runs tests in one
    /// collection one at a time, not in parallel.
    /// </summary>
    private static MainViewModel Main => AppServices.Main!;
    private static ShareViewModel Share => Main.Share;

    private sealed class Remote : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, and the app tells this device apart
        /// from itself by this id.
        /// </summary>
        public readonly string Id = Guid.NewGuid().ToString("N");
        public readonly LanBus Bus;
        public readonly TransferService Transfer;
        public readonly SyncService Sync;
        public readonly string Incoming = NewFolder();

        /// <summary>
        /// Transfer starts before the bus, and its Port is read back and set on the bus before
        /// Bus.Start, so the bus announces the port the app checks in the discovery test.
        /// </summary>
        public Remote(string name = "Other device", string? title = "Their book")
        {
            Bus = new LanBus(Id, name) { BroadcastAddress = IPAddress.Parse("127.255.255.255"), Platform = "Remote" };
            Transfer = new TransferService(Id, () => Bus.LocalName, Incoming);
            Transfer.Start(0);
            Bus.TransferPort = Transfer.Port;
            // The title given here appears quoted in the peer's Details, for example "Their book".
            Bus.BookInfoProvider = () => ("remote-book", title);
            Bus.Start();
            Sync = new SyncService(Bus);
        }

        public void Dispose() { Bus.Dispose(); Transfer.Dispose(); }
    }

    /// <summary>
    /// Opens the Share screen, polls until the app's peer list holds the remote's id, then returns
    /// that entry.
    /// </summary>
    private static async Task<PeerItemViewModel> Listed(Remote remote)
    {
        Main.NavigateTo(Share);
        await Until(() => Share.Peers.Any(p => p.Id == remote.Id));
        return Share.Peers.First(p => p.Id == remote.Id);
    }

    /// <summary>
    /// A given condition must hold on the app's entry as the remote sees it, such as a new name or
    /// the Leading flag, so the wait also covers a later re-announcement.
    /// </summary>
    private static async Task<PeerInfo> SeenBy(Remote remote, Func<PeerInfo, bool>? condition = null)
    {
        await Until(() => remote.Bus.Peers.Any(p => p.Id == AppServices.Lan.LocalId && (condition?.Invoke(p) ?? true)));
        return remote.Bus.Peers.First(p => p.Id == AppServices.Lan.LocalId);
    }

    /// <summary>
    /// The package is written with its media embedded, so the single .pmbook file carries its
    /// one-page PDF when it is sent.
    /// </summary>
    private static async Task<string> SomeBook(string title)
    {
        string dir = NewFolder();
        var book = new Book { Title = title };
        book.Documents.Add(new PdfDocumentRef { Name = "p", PageCount = 1, Source = MediaSource.FromFile(TestFiles.Pdf(Path.Combine(dir, "p.pdf"), 1)) });
        book.AddSongAt(0, "Only song");
        string path = Path.Combine(dir, title + ".pmbook");
        await BookPackage.SaveAsync(book, path, embedMedia: true);
        return path;
    }

    [AvaloniaFact]
    public async Task Devices_find_each_other_and_drop_off_when_stopped()
    {
        // The open book is what gets announced, and SeenBy below reads "Our book" back from the
        // remote's side.
        AppServices.Session.Replace(new Book { Title = "Our book" }, null);
        var remote = new Remote();
        var item = await Listed(remote);
        Assert.Equal("Other device", item.Name);
        // Details reads platform · address · quoted book title, taken from the remote's Platform,
        // the loopback source address and the title from its provider.
        Assert.Equal("Remote · 127.0.0.1 · \"Their book\"", item.Details);
        Assert.Equal(remote.Transfer.Port, AppServices.Lan.Peers.Single(p => p.Id == remote.Id).TransferPort);
        // The app's own announcements go to the same loopback broadcast address, but its own id
        // must not show up in the list.
        Assert.DoesNotContain(Share.Peers, p => p.Id == AppServices.Lan.LocalId);
        Assert.Equal("Our book", (await SeenBy(remote)).BookTitle);
        Assert.Contains(Share.Log, l => l.Contains("Found Other device"));

        // ↻ Refresh announces again at once, with what is open now.
        AppServices.Session.Replace(new Book { Title = "Renamed book" }, null);
        Share.RefreshCommand.Execute(null);
        await SeenBy(remote, p => p.BookTitle == "Renamed book");

        // A 2-second timeout lets the disposed remote drop out inside the 10-second wait. It is
        // set back to 10 s because AppServices.Lan outlives this test.
        AppServices.Lan.PeerTimeout = TimeSpan.FromSeconds(2);
        remote.Dispose();
        await Until(() => Share.Peers.All(p => p.Id != remote.Id), 10000);
        AppServices.Lan.PeerTimeout = TimeSpan.FromSeconds(10);
        Share.ClearLogCommand.Execute(null);
        Assert.Empty(Share.Log);
    }

    [AvaloniaFact]
    public async Task Device_name_is_applied_and_falls_back_to_the_machine_name()
    {
        // Disposing at the end stops the remote's bus and transfer listener.
        using var remote = new Remote();
        await Listed(remote);
        Share.DeviceName = "Stage left";
        Share.ApplyDeviceNameCommand.Execute(null);
        await SeenBy(remote, p => p.Name == "Stage left");
        // A name made only of spaces falls back to Environment.MachineName, both in what is
        // announced and in the saved settings.
        Share.DeviceName = "  ";
        Share.ApplyDeviceNameCommand.Execute(null);
        await SeenBy(remote, p => p.Name == Environment.MachineName);
        Assert.Equal(Environment.MachineName, AppSettings.Load(AppServices.Platform.AppDataDir).DeviceName);
    }

    [AvaloniaFact]
    public async Task Network_sharing_off_stops_discovery_and_transfers()
    {
        using var remote = new Remote();
        await Listed(remote);
        // The port is read before sharing goes off, so the failing send below aims where the app
        // was listening.
        int port = AppServices.Transfer.Port;
        Share.NetworkEnabled = false;
        Assert.False(AppServices.Lan.IsRunning);
        Assert.Empty(Share.Peers);
        Assert.Equal("Network sharing is off.", Share.LocalInfo);
        Assert.False(AppSettings.Load(AppServices.Platform.AppDataDir).NetworkEnabled);
        // Any exception will do: the send must fail, which shows that turning sharing off also
        // stopped the transfer listener.
        await Assert.ThrowsAnyAsync<Exception>(() =>
            remote.Transfer.SendFileAsync(IPAddress.Loopback, port, TestFiles.Pdf(Path.Combine(NewFolder(), "x.pdf"), 1), "x", null, CancellationToken.None));

        // Turning sharing back on restarts the bus at once, and the remote is listed again.
        Share.NetworkEnabled = true;
        Assert.True(AppServices.Lan.IsRunning);
        await Listed(remote);
        Assert.StartsWith("This device: ", Share.LocalInfo);
    }

    [AvaloniaFact]
    public async Task Books_are_sent_accepted_rejected_and_blasted()
    {
        AppServices.Storage = Picker.Provider;
        Picker.Saves.Clear();
        using var remote = new Remote();
        var item = await Listed(remote);
        await Main.Library.LoadBookFromPathAsync(await SomeBook("Ours"));

        // 📤 to a device that accepts, then to one that rejects.
        remote.Transfer.OfferHandler = _ => Task.FromResult(true);
        // The remote's OfferHandler accepts, so exactly one file lands in its incoming folder.
        await Share.SendToCommand.ExecuteAsync(item);
        Assert.Equal("Sent ✓", item.Activity);
        Assert.Single(Directory.GetFiles(remote.Incoming));
        remote.Transfer.OfferHandler = _ => Task.FromResult(false);
        // The handler now refuses. The item's Activity reads "Declined", and the incoming folder
        // still holds only the first file.
        await Share.BlastCommand.ExecuteAsync(null);
        Assert.Equal("Declined", item.Activity);
        Assert.Single(Directory.GetFiles(remote.Incoming));

        // Incoming: Accept stores it and offers to open it; Reject tells the sender "declined".
        string theirs = await SomeBook("Theirs");
        // The send is started but not awaited, because it stays pending until the app's "Incoming
        // book" dialog is answered.
        var send = remote.Transfer.SendFileAsync(IPAddress.Loopback, AppServices.Transfer.Port, theirs, "Theirs", null, CancellationToken.None);
        (await Dialog("Incoming book")).Press("Accept");
        Assert.True(await send);
        (await Dialog("Book received")).Press("Open");
        // Open loads the received book asynchronously, so the title is polled rather than checked
        // at once.
        await Until(() => AppServices.Session.Book.Title == "Theirs");
        // The received book is stored under IncomingDir and is byte-for-byte the file that was
        // sent.
        Assert.StartsWith(AppServices.IncomingDir, AppServices.Session.BookPath);
        Assert.Equal(File.ReadAllBytes(theirs), File.ReadAllBytes(AppServices.Session.BookPath!));

        // When the same file is offered again and rejected, SendFileAsync returns false.
        send = remote.Transfer.SendFileAsync(IPAddress.Loopback, AppServices.Transfer.Port, theirs, "Theirs", null, CancellationToken.None);
        (await Dialog("Incoming book")).Press("Reject");
        Assert.False(await send);
    }

    [AvaloniaFact]
    public async Task Books_are_requested_both_ways()
    {
        AppServices.Storage = Picker.Provider;
        Picker.Saves.Clear();
        using var remote = new Remote();
        var item = await Listed(remote);
        await Main.Library.LoadBookFromPathAsync(await SomeBook("Mine"));

        // 📥 Request: the other side sends its book, which arrives with no second question here.
        string theirs = await SomeBook("Requested");
        // The handler returns the path of the book to send back. It arrives with only a "Book
        // received" dialog and no "Incoming book" question.
        remote.Transfer.RequestHandler = _ => Task.FromResult<string?>(theirs);
        await Share.RequestFromCommand.ExecuteAsync(item);
        Assert.Equal("Accepted, receiving…", item.Activity);
        (await Dialog("Book received")).Press("Later");
        // After the dialog, Activity moves on from "Accepted, receiving…" to "Received ✓".
        await Until(() => item.Activity == "Received ✓");

        // The other side requests ours: "Book requested" → Send.
        var received = new TaskCompletionSource<TransferOffer>();
        // TrySetResult keeps the first received offer and ignores any later one.
        remote.Transfer.FileReceived += (o, _) => received.TrySetResult(o);
        // The request stays pending until the app's "Book requested" dialog is answered with Send.
        var ask = remote.Transfer.RequestBookAsync(AppServices.Lan.LocalId, IPAddress.Loopback, AppServices.Transfer.Port, CancellationToken.None);
        (await Dialog("Book requested")).Press("Send");
        Assert.True(await ask);
        // The 10-second bound makes a missing file fail the test instead of hanging it.
        var offer = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The offer carries the app's open book title and is marked as requested.
        Assert.Equal(("Mine", true), (offer.Title, offer.WasRequested));
    }

    [AvaloniaFact]
    public async Task Playback_follows_a_leader_and_leads_a_follower()
    {
        AppServices.Storage = Picker.Provider;
        Main.NavigateTo(Main.Library);
        AppServices.Session.Replace(new Book(), null);
        string dir = NewFolder();
        // Both songs share a two-page PDF, and each gets its own 5-second WAV.
        await Main.Library.AddPdfSourceAsync(MediaSource.FromFile(TestFiles.Pdf(Path.Combine(dir, "s.pdf"), 2)));
        var first = AppServices.Session.Book.AddSongAt(0, "First");
        var second = AppServices.Session.Book.AddSongAt(1, "Second");
        foreach (var s in new[] { first, second })
            Main.Library.AddRecordingSource(s, MediaSource.FromFile(TestFiles.Wav(Path.Combine(dir, s.Title + ".wav"), 5)));
        using var remote = new Remote("Leader");

        // 🎼 Lead: the other device sees LEADING SYNC, follows, and is told when to start.
        Share.LeadCommand.Execute(null);
        // Lead makes the app announce itself as leading, and the remote waits for that flag.
        await SeenBy(remote, p => p.Leading);
        var states = new List<(SyncState State, double At)>();
        // The handler and every read below lock states, because sync callbacks add to it while the
        // test thread reads it.
        remote.Sync.StateReceived += (s, at) => { lock (states) states.Add((s, at)); };
        remote.Sync.Follow(AppServices.Lan.LocalId);
        // The follower waits for a synced clock before playback starts, so the leader's times can
        // be compared with its own.
        await Until(() => remote.Sync.ClockSynced);
        Main.ShowPlayerCommand.Execute(null);
        // A known duration and an empty status mean the Player has loaded the recording.
        await Until(() => Main.Player.DurationMs > 0 && Main.Player.StatusText == "");
        Main.Player.PlayPauseCommand.Execute(null);
        await Until(() => { lock (states) return states.Any(s => s.State.IsPlaying); });
        lock (states)
        {
            var (state, at) = states.Last(s => s.State.IsPlaying);
            Assert.Equal(first.Id, state.SongId);
            // The last playing state names the first song, and planning it against the time it
            // arrived gives StartAt.
            Assert.Equal(SyncAction.StartAt, SyncMath.Plan(state, at, MonoClock.NowMs, 5000).Action);
        }
        await Until(() => Main.Player.IsPlaying);
        // Leaving the Player pauses it, and the follower is told so, at its position.
        Main.NavigateTo(Share);
        // Leaving the Player pauses it, and the newest state the follower got says it is not
        // playing.
        await Until(() => { lock (states) return !states.Last().State.IsPlaying; });
        // Within the 180 ms that a follower leaves alone.
        lock (states) Assert.Equal(AppServices.Audio.PositionMs, states.Last().State.PositionMs, 180d);
        // Both sides stop. The wait ends only when the remote no longer sees the app as leading.
        Share.StopSyncCommand.Execute(null);
        remote.Sync.StopFollowing();
        await SeenBy(remote, p => !p.Leading);

        // 🔗 Follow: this device switches to its player and does what the leader does.
        Main.NavigateTo(Share);
        // The roles swap: the remote leads, and the app follows it from the Share list.
        remote.Sync.StartLeading();
        var leader = await Listed(remote);
        await Until(() => leader.Leading);
        Share.FollowCommand.Execute(leader);
        // Following switches the current view to the Player immediately.
        Assert.Same(Main.Player, Main.CurrentView);
        // The status shows a clock offset only once the app's clock sync is done.
        await Until(() => AppServices.Sync.ClockSynced && Share.SyncStatus.Contains("clock offset"));

        // Publishes a state stamped with the remote's current clock, the same way a leader
        // announces what it is doing.
        async Task Lead(Song song, bool playing, double positionMs)
        {
            await remote.Sync.PublishAsync(new SyncState
            {
                SongId = song.Id, RecordingId = song.Recordings[0].Id, SongIndex = 0,
                IsPlaying = playing, PositionMs = positionMs, AtLeaderTimeMs = MonoClock.NowMs,
            });
        }
        // The app switches to the second song and plays. The 900–2500 ms window allows for load
        // and polling time after the 1000 ms start.
        await Lead(second, true, 1000);
        await Until(() => Main.Player.CurrentSong == second && AppServices.Audio.State == PlaybackState.Playing);
        Assert.InRange(AppServices.Audio.PositionMs, 900, 2500);
        // A paused state at 3000 ms must stop the app's playback within 200 ms of that position.
        await Lead(second, false, 3000);
        await Until(() => AppServices.Audio.State != PlaybackState.Playing && Math.Abs(AppServices.Audio.PositionMs - 3000) < 200);

        Share.StopSyncCommand.Execute(null);
        // Stopping returns the app's sync role to Off.
        Assert.Equal(SyncRole.Off, AppServices.Sync.Role);
        Assert.Contains(Share.Log, l => l.Contains("Following Leader."));
        Main.NavigateTo(Main.Library);
    }
}
