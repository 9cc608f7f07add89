/*
 * Wraps a Song and each of its Recordings in view models for the contents list. Page ranges,
 * recording counts and timing status are computed from the model each time they are read. The
 * Title and Name setters write straight into the model and mark the session dirty. Because derived
 * values are not stored, Refresh on a song re-raises every dependent property and cascades to its
 * recordings, so it must be called after the model changes in other ways. Recording view models
 * read the song's page count through their Owner.
 */
using System.Collections.ObjectModel;
using System.Linq;
using TeltaTra.App.Services;
using TeltaTra.Core.Models;

namespace TeltaTra.App.ViewModels;

/// <summary>
/// A song as displayed in the contents list after a book has been read:
/// its pages, its recordings, and the fact that anything referenced could not
/// be found. This is a direct view onto the <see cref="Song"/> — renaming a
/// song here is simply the UI editing the book.
/// </summary>
public sealed class SongItemViewModel : ViewModelBase
{
    public Song Song { get; }
    
    public ObservableCollection<RecordingItemViewModel> Recordings { get; } = new();

    public SongItemViewModel(Song song)
    {
        Song = song;
        // The collection is filled only here, from the song's recordings at construction time.
        foreach (Recording r in song.Recordings)
            Recordings.Add(new RecordingItemViewModel(r, this));
    }

    public string Title
    {
        get => Song.Title;
        set
        {
            // Skipping an unchanged title avoids a needless change notification and a needless
            // dirty mark on the session.
            if (Song.Title == value) return;
            Song.Title = value;
            OnPropertyChanged();
            AppServices.Session.MarkDirty();
        }
    }

    /// <summary>
    /// Model page indexes are zero-based and are shifted for display, so a StartPage of 0 shows as
    /// page 1.
    /// </summary>
    public int StartPageNumber => Song.StartPage + 1;
    public int EndPageNumber => Song.EndPage + 1;
    public int PageCount => Song.PageCount;
    
    /// <summary>
    /// A three-page song with StartPage 2 and EndPage 4 reads "Pages 3–5".
    /// </summary>
    public string PagesText => Song.PageCount == 1
        ? $"Page {StartPageNumber}"
        : $"Pages {StartPageNumber}–{EndPageNumber}";
    
    public bool HasRecordings => Recordings.Count > 0;
    public bool HasMissing => Recordings.Any(r => r.IsMissing);
    public bool IsTimed => Recordings.Count > 0 && Recordings.Any(r => r.IsTimed);
    
    public string RecordingCountText => Recordings.Count switch
    {
        0 => "no recording yet",
        1 => "1 recording",
        var n => $"{n} recordings",
    };
    
    public string Summary =>
        PagesText + " · " + RecordingCountText + (HasMissing ? " · ⚠ file missing" : "");

    public void Refresh()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(StartPageNumber));
        OnPropertyChanged(nameof(EndPageNumber));
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(PagesText));
        foreach (RecordingItemViewModel r in Recordings) r.Refresh();
        OnPropertyChanged(nameof(HasRecordings));
        OnPropertyChanged(nameof(HasMissing));
        OnPropertyChanged(nameof(IsTimed));
        OnPropertyChanged(nameof(RecordingCountText));
        OnPropertyChanged(nameof(Summary));
    }
}

/// <summary>A recording within a song.</summary>
public sealed class RecordingItemViewModel : ViewModelBase
{
    public Recording Recording { get; }
    public SongItemViewModel Owner { get; }

    public RecordingItemViewModel(Recording recording, SongItemViewModel owner)
    {
        Recording = recording;
        Owner = owner;
    }

    public string Name
    {
        get => Recording.Name;
        set
        {
            if (Recording.Name == value) return;
            Recording.Name = value;
            OnPropertyChanged();
            AppServices.Session.MarkDirty();
        }
    }

    public string FileName => Recording.Source.DisplayName;

    /// <summary>
    /// A file source that did not resolve counts as missing, while an unresolved URL counts as
    /// online instead.
    /// </summary>
    public bool IsMissing => !Recording.Source.IsResolved && Recording.Source.Kind != MediaSourceKind.Url;

    public bool IsOnline => Recording.Source.Kind == MediaSourceKind.Url && !Recording.Source.IsResolved;
    
    /// <summary>
    /// Each page after the first needs one turn, so a three-page song needs 2, and Max keeps a song
    /// with no pages at 0.
    /// </summary>
    public int PageTurnsNeeded => Math.Max(0, Owner.Song.PageCount - 1);
    
    /// <summary>How many of the book's page turns have been timed.</summary>
    public int PageTurnsSet => Recording.PageTimings.Count(t => t.PageOffset > 0 && t.PageOffset < Owner.Song.PageCount);
    
    /// <summary>
    /// PageTurnsSet counts every timing with an offset from 1 to PageCount-1, so repeated offsets
    /// can push it past the needed count, which is why this uses &gt;=; a single-page song is
    /// always timed.
    /// </summary>
    public bool IsTimed => PageTurnsSet >= PageTurnsNeeded;
    
    public string Status
    {
        get
        {
            // Checks run in priority order, so a missing or online source hides the timing
            // progress.
            if (IsMissing) return "⚠ file missing – press Locate file…";
            if (IsOnline) return "online (downloaded when played)";

            int needed = PageTurnsNeeded;
            
            if (needed == 0)
            {
                return Recording.Markers.Count == 0
                    ? "single page · no markers yet (optional)"
                    : $"single page · {Recording.Markers.Count} markers";
            }

            return $"{PageTurnsSet} of {needed} page turns set · " +
                   $"{Recording.Markers.Count} markers" +
                   (IsTimed ? "" : " – press Edit timing…");
        }
    }

    public void Refresh()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(FileName));
        OnPropertyChanged(nameof(IsMissing));
        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(IsTimed));
        OnPropertyChanged(nameof(Status));
    }
}
