using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using TeltaTra.Core.Models;

namespace TeltaTra.App.ViewModels;

/// <summary>A single page in the book, shown as a thumbnail while editing.</summary>
public sealed partial class PageItemViewModel : ViewModelBase
{
    [ObservableProperty]
    private Bitmap? _thumbnail;

    [ObservableProperty]
    private Song? _song;

    [ObservableProperty]
    private bool _isSongStart;

    [ObservableProperty]
    private bool _isInSong;

    [ObservableProperty]
    private bool _isSelectedSong;

    /// <summary>
    /// Zero-based position across every document in the book; PageNumber turns 0 into "Page 1".
    /// </summary>
    public int GlobalIndex { get; init; }

    /// <summary>1-based page number as it appears in the book and in page turns.</summary>
    public int PageNumber => GlobalIndex + 1;

    /// <summary>
    /// Zero-based within its own PDF, so SubCaption adds 1: index 4 of a document shows as "p.5".
    /// </summary>
    public int PageInDocument { get; init; }
    public string DocumentName { get; init; } = "";

    public string Caption => $"Page {PageNumber}";

    /// <summary>Shown when a book has more than one PDF in it.</summary>
    public string SubCaption => $"{DocumentName} p.{PageInDocument + 1}";

    public string SongTitle
    {
        get
        {
            return Song == null
                ? "not in a song yet"
                : IsSongStart ? "▶ " + Song.Title : Song.Title;
        }
    }

    /// <summary>
    /// SongTitle depends on both Song and IsSongStart, so either change re-raises it. A rename of
    /// the Song itself is raised through Refresh.
    /// </summary>
    partial void OnSongChanged(Song? value) => OnPropertyChanged(nameof(SongTitle));
    partial void OnIsSongStartChanged(bool value) => OnPropertyChanged(nameof(SongTitle));

    public void Refresh() => OnPropertyChanged(nameof(SongTitle));
}
