/*
 * Backs the share page. It mirrors the LAN peer list into an observable collection, shows the
 * local network and sync status, and sends, requests and receives the current book as a packaged
 * file. The constructor wires it to the shared services: peer, sync and log events are posted to
 * the UI thread before they touch bound state, and it sets itself as the transfer service's offer
 * and request handler. Each outgoing send first packages the book into the temp directory, then
 * hands that path to the transfer service. Log holds entries newest first, capped at 200, and is
 * fed by both services and the commands.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeltaTra.App.Services;
using TeltaTra.Core.Networking;
using TeltaTra.Core.Packaging;

namespace TeltaTra.App.ViewModels;

public sealed partial class ShareViewModel : ViewModelBase, IActivatable
{
    /// <summary>
    /// The toolkit generates a public property with change notification from each of these fields,
    /// for example NetworkEnabled from _networkEnabled.
    /// </summary>
    [ObservableProperty] private bool _networkEnabled;
    [ObservableProperty] private string _deviceName = "";
    [ObservableProperty] private string _localInfo = "";
    [ObservableProperty] private string _firewallHint = "";
    [ObservableProperty] private string _syncStatus = "";
    [ObservableProperty] private bool _isLeading;
    [ObservableProperty] private bool _isFollowing;

    /// <summary>
    /// These are computed rather than observable, so RefreshPeers raises their change notifications
    /// by hand.
    /// </summary>
    public bool HasPeers => Peers.Count > 0;
    public bool NoPeers => Peers.Count == 0;

    /// <summary>Title of the current book, so the share page shows which book would be sent.</summary>
    public string BookTitle => AppServices.Session.Book.Title;

    public ObservableCollection<PeerItemViewModel> Peers { get; } = new();
    public ObservableCollection<string> Log { get; } = new();

    public ShareViewModel()
    {
        DeviceName = AppServices.Settings.DeviceName;
        NetworkEnabled = AppServices.Settings.NetworkEnabled;

        // Peers and the bound properties are only changed on the UI thread, so these callbacks
        // post their work to the dispatcher.
        AppServices.Lan.PeersChanged += () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshPeers);
        AppServices.Lan.Log += m => AddLog(m);
        AppServices.Transfer.Log += m => AddLog(m);
        // These are assignments, not subscriptions, so this instance decides every incoming offer
        // and request until something else assigns the handler.
        AppServices.Transfer.OfferHandler = OnOfferAsync;
        AppServices.Transfer.RequestHandler = OnRequestAsync;
        AppServices.Transfer.FileReceived += OnFileReceived;
        AppServices.Sync.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateSyncStatus);
        AppServices.Session.BookReplaced += () => OnPropertyChanged(nameof(BookTitle));
        AppServices.Session.BookChanged += () => OnPropertyChanged(nameof(BookTitle));
    }

    public void Activate()
    {
        RefreshPeers();
        UpdateSyncStatus();
        UpdateLocalInfo();
        // The announce task is discarded, so Activate does not wait for the network.
        _ = AppServices.Lan.AnnounceAsync();
    }

    public void Deactivate() { }

    private void UpdateLocalInfo()
    {
        var l = AppServices.Lan;
        var tr = AppServices.Transfer;
        // Example: a PreferredPort of 5000 with a bound Port of 5001 appends " (port 5000 was in
        // use)". A PreferredPort of 0 never adds a note.
        string portNote = tr.PreferredPort != 0 && tr.Port != tr.PreferredPort
            ? $" (port {tr.PreferredPort} was in use)"
            : "";
        LocalInfo = l.IsRunning
            ? $"This device: {l.LocalName} · {LanBus.LocalIPv4()?.ToString() ?? "no IPv4"} · " +
              $"discovery UDP {LanBus.DiscoveryPort} · transfer TCP {tr.Port}{portNote}"
            : "Network sharing is off.";
        FirewallHint = l.IsRunning
            ? $"Firewalls must allow inbound UDP {LanBus.DiscoveryPort} and TCP {tr.Port} from this network on every " +
              "device; the install notes list the exact commands (ufw on Linux, New-NetFirewallRule on Windows)."
            : "";
    }

    /// <summary>
    /// Posting lets background log sources call this. Inserting at index 0 keeps the newest entry
    /// first, and trimming from the end drops the oldest entries beyond 200.
    /// </summary>
    private void AddLog(string message) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        Log.Insert(0, $"{DateTime.Now:HH:mm:ss}  {message}");
        while (Log.Count > 200) Log.RemoveAt(Log.Count - 1);
    });

    private void RefreshPeers()
    {
        // Peers are matched by Id. Listed items are kept and told to Refresh instead of being
        // replaced, so the same PeerItemViewModel stays bound in the list.
        var current = AppServices.Lan.Peers;
        // Remove gone peers, add or refresh the rest.
        foreach (var gone in Peers.Where(p => current.All(c => c.Id != p.Id)).ToList())
            Peers.Remove(gone);
        foreach (var peer in current)
        {
            var existing = Peers.FirstOrDefault(p => p.Id == peer.Id);
            if (existing is null) Peers.Add(new PeerItemViewModel(peer));
            else existing.Refresh();
        }
        OnPropertyChanged(nameof(HasPeers));
        OnPropertyChanged(nameof(NoPeers));
        UpdateLocalInfo();
    }

    private void UpdateSyncStatus()
    {
        var s = AppServices.Sync;
        IsLeading = s.Role == SyncRole.Leader;
        IsFollowing = s.Role == SyncRole.Follower;
        // Until ClockSynced is true, a follower shows only "measuring clock…". A null Leader falls
        // back to the word "leader".
        SyncStatus = s.Role switch
        {
            SyncRole.Leader => "You are leading. Play/pause/seek in the Player is mirrored on followers.",
            SyncRole.Follower => s.ClockSynced
                ? $"Following {s.Leader?.Name ?? "leader"} · clock offset {s.ClockOffsetMs:0} ms · round trip {s.RttMs:0} ms"
                : $"Following {s.Leader?.Name ?? "leader"} · measuring clock…",
            _ => "Not synchronized. Lead a session, or follow a device that is leading."
        };
    }

    [RelayCommand]
    private void ApplyDeviceName()
    {
        // A blank or whitespace name falls back to the platform default, and other names are
        // trimmed. The result is written back so the box shows the name actually used.
        var name = string.IsNullOrWhiteSpace(DeviceName)
            ? AppServices.Platform.DefaultDeviceName
            : DeviceName.Trim();
        DeviceName = name;
        AppServices.Settings.DeviceName = name;
        AppServices.Settings.Save();
        AppServices.Lan.LocalName = name;
        _ = AppServices.Lan.AnnounceAsync();
        UpdateLocalInfo();
    }

    [RelayCommand]
    private void Refresh()
    {
        _ = AppServices.Lan.AnnounceAsync();
        RefreshPeers();
    }

    private async Task<string?> PackageCurrentBookAsync()
    {
        var book = AppServices.Session.Book;
        if (book.Documents.Count == 0)
        {
            await AppServices.Dialogs.MessageAsync("Nothing to send", "Open or create a book with at least one PDF first.");
            return null;
        }
        // Books whose titles sanitize to the same text map to the same temp path.
        var path = Path.Combine(AppServices.TempDir, BookPackage.Sanitize(book.Title) + ".pmbook");
        using var progress = AppServices.Dialogs.Progress("Preparing", "Packaging book with media…");
        try
        {
            // The progress pairs carry a string and a fraction, and only the fraction goes to the
            // dialog.
            await BookPackage.SaveAsync(book, path, embedMedia: true, progress: new Progress<(string, double)>(p => progress.Report(p.Item2)));
            return path;
        }
        catch (Exception ex)
        {
            // Disposing here closes the progress dialog before the error message appears.
            // Otherwise the using would close it only after the message is dismissed.
            progress.Dispose();
            await AppServices.Dialogs.MessageAsync("Packaging failed", ex.Message);
            return null;
        }
    }

    [RelayCommand]
    private async Task SendToAsync(PeerItemViewModel? peer)
    {
        if (peer is null) return;
        // Null means the book was empty or packaging failed, and the user has already seen a
        // message.
        var path = await PackageCurrentBookAsync();
        if (path is null) return;
        await SendPackageAsync(peer, path);
    }

    private async Task SendPackageAsync(PeerItemViewModel peer, string path)
    {
        // IsBusy covers the whole exchange, including waiting for the peer to accept, and the
        // finally clears it on every outcome.
        peer.IsBusy = true;
        peer.Activity = "Waiting for acceptance…";
        try
        {
            // Progress<T> raises reports on the synchronization context it was created on, so a
            // fraction of 0.42 updates Activity to about "Sending 42%" on the calling thread.
            var progress = new Progress<double>(f => peer.Activity = $"Sending {f:P0}");
            bool ok = await AppServices.Transfer.SendFileAsync(
                peer.Peer.Address, peer.Peer.TransferPort, path,
                AppServices.Session.Book.Title, progress, CancellationToken.None);
            peer.Activity = ok ? "Sent ✓" : "Declined";
            AddLog(ok ? $"Sent book to {peer.Name}." : $"{peer.Name} declined the book.");
        }
        catch (Exception ex)
        {
            peer.Activity = "Failed";
            AddLog($"Send to {peer.Name} failed: {ex.Message}");
        }
        finally
        {
            peer.IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task BlastAsync()
    {
        if (Peers.Count == 0)
        {
            await AppServices.Dialogs.MessageAsync("No devices", "No other devices running TeltaTra were found on this network.");
            return;
        }
        var path = await PackageCurrentBookAsync();
        if (path is null) return;
        // Packaging happens once and all sends share the path. The Peers snapshot keeps the target
        // set fixed if peers change mid-send. SendPackageAsync catches send errors itself, so
        // WhenAll waits for every peer even when one fails.
        var targets = Peers.ToList();
        AddLog($"Blasting book to {targets.Count} device(s)…");
        await Task.WhenAll(targets.Select(p => SendPackageAsync(p, path)));
    }

    [RelayCommand]
    private async Task RequestFromAsync(PeerItemViewModel? peer)
    {
        if (peer is null) return;
        peer.IsBusy = true;
        peer.Activity = "Requesting…";
        try
        {
            // True only means the peer agreed. The book itself arrives later through FileReceived,
            // hence the "receiving" text.
            bool ok = await AppServices.Transfer.RequestBookAsync(
                peer.Id, peer.Peer.Address, peer.Peer.TransferPort, CancellationToken.None);
            peer.Activity = ok ? "Accepted, receiving…" : "Declined";
            AddLog(ok ? $"{peer.Name} agreed to send its book." : $"{peer.Name} declined the request.");
        }
        catch (Exception ex)
        {
            peer.Activity = "Failed";
            AddLog($"Request to {peer.Name} failed: {ex.Message}");
        }
        finally
        {
            peer.IsBusy = false;
        }
    }

    // ---- transfer handlers (background threads) ----

    private async Task<bool> OnOfferAsync(TransferOffer offer)
    {
        AddLog($"{offer.SenderName} offers \"{offer.Title}\" ({offer.Size / 1048576.0:0.0} MB).");
        // The log line always uses MB, but the dialog switches at 1,048,576 bytes. For example,
        // 2,621,440 bytes shows "2.5 MB" and 512,000 bytes shows "500 KB".
        string size = offer.Size >= 1048576 ? $"{offer.Size / 1048576.0:0.0} MB" : $"{offer.Size / 1024.0:0} KB";
        return await AppServices.Dialogs.ConfirmAsync(
            "Incoming book",
            $"{offer.SenderName} wants to send you \"{offer.Title}\" ({size}).\nAccept?",
            yes: "Accept", no: "Reject");
    }

    private async Task<string?> OnRequestAsync(TransferRequest request)
    {
        AddLog($"{request.SenderName} requests your book.");
        // The session is read on the UI thread, where it is changed.
        var book = await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => AppServices.Session.Book);
        bool ok = await AppServices.Dialogs.ConfirmAsync(
            "Book requested",
            $"{request.SenderName} asks you to send \"{book.Title}\" (with media). Send it?",
            yes: "Send", no: "Decline");
        // Null is returned both when the user declines and when PackageCurrentBookAsync finds
        // nothing to send or fails.
        if (!ok) return null;
        // Package on the UI thread (it uses UI-thread-only session state), hand the path back.
        return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(PackageCurrentBookAsync);
    }

    private void OnFileReceived(TransferOffer offer, string path) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            AddLog($"Received \"{offer.Title}\" from {offer.SenderName}: {path}");
            var peer = Peers.FirstOrDefault(p => p.Id == offer.SenderId);
            if (peer is not null) peer.Activity = "Received ✓";
            if (AppServices.Main is not null)
                await AppServices.Main.ReceivedBookAsync(path, offer.Title, offer.SenderName);
        });

    // ---- sync ----

    [RelayCommand]
    private void Lead()
    {
        AppServices.Sync.StartLeading();
        UpdateSyncStatus();
        AddLog("Started leading a sync session.");
    }

    [RelayCommand]
    private void StopSync()
    {
        // Both stop calls run whatever the current role is, so this one command ends leading and
        // following alike.
        AppServices.Sync.StopLeading();
        AppServices.Sync.StopFollowing();
        UpdateSyncStatus();
        AddLog("Sync stopped.");
    }

    [RelayCommand]
    private void Follow(PeerItemViewModel? peer)
    {
        if (peer is null) return;
        AppServices.Sync.Follow(peer.Id);
        UpdateSyncStatus();
        AddLog($"Following {peer.Name}.");
        // After following, the app switches to the player. Main may be null, in which case the
        // switch is skipped.
        AppServices.Main?.ShowPlayerCommand.Execute(null);
    }

    [RelayCommand]
    private void ClearLog() => Log.Clear();

    /// <summary>
    /// The toolkit calls this only when the value actually changes. The constructor setting it to
    /// true therefore also saves the settings and starts the network.
    /// </summary>
    partial void OnNetworkEnabledChanged(bool value)
    {
        AppServices.Settings.NetworkEnabled = value;
        AppServices.Settings.Save();
        if (value) AppServices.StartNetwork();
        else AppServices.StopNetwork();
        // All three views depend on whether the network is running, so they are recomputed after
        // starting or stopping it.
        RefreshPeers();
        UpdateSyncStatus();
        UpdateLocalInfo();
    }
}
