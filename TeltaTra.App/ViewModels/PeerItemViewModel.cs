/*
 * Wraps a PeerInfo for display, reading Name, Details and Leading straight from it, so after the
 * peer changes a caller must call Refresh for bindings to update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TeltaTra.Core.Networking;

namespace TeltaTra.App.ViewModels;

public sealed partial class PeerItemViewModel : ViewModelBase
{
    public PeerInfo Peer { get; }

    /// <summary>
    /// The toolkit generates observable Activity and IsBusy properties from these fields.
    /// </summary>
    [ObservableProperty] private string _activity = "";
    [ObservableProperty] private bool _isBusy;

    public PeerItemViewModel(PeerInfo peer) => Peer = peer;

    public string Id => Peer.Id;
    public string Name => Peer.Name;
    public string Details => $"{Peer.Platform} · {Peer.Address}"
        + (string.IsNullOrEmpty(Peer.BookTitle) ? "" : $" · \"{Peer.BookTitle}\"");
    public bool Leading => Peer.Leading;

    /// <summary>Re-announce Peer's fields (Name/Details/Leading) as changed.</summary>
    public void Refresh()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Details));
        OnPropertyChanged(nameof(Leading));
    }
}
