/*
 * Row view models for the timing editor's page list and marker list. PageTimingItem re-raises
 * TimeText whenever TimeMs or HasTiming changes, so the shown text follows edits. MarkerItem
 * derives all its texts from the wrapped TimeMarker, so after that marker is changed in place the
 * owner must call Refresh to update them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TeltaTra.Core.Models;
using TeltaTra.Core.Timing;

namespace TeltaTra.App.ViewModels;

/// <summary>
/// A page row in the timing list.
/// </summary>
public sealed partial class PageTimingItem : ViewModelBase
{
    public int PageOffset { get; init; }
    public int PageNumber => this.PageOffset + 1;

    [ObservableProperty]
    private double _timeMs;

    [ObservableProperty]
    private bool _hasTiming;

    [ObservableProperty]
    private bool _isCurrent;

    public string TimeText
    {
        // Offset 0 always reads as the start, whatever TimeMs or HasTiming hold.
        get => this.PageOffset == 0 ? "0:00.0 (start)" :
               this.HasTiming ? TimingEngine.FormatTime(this.TimeMs) : "not set";
    }

    partial void OnTimeMsChanged(double value) => this.OnPropertyChanged(nameof(this.TimeText));
    partial void OnHasTimingChanged(bool value) => this.OnPropertyChanged(nameof(this.TimeText));
}

/// <summary>
/// A marker row in the marker list.
/// </summary>
public sealed partial class MarkerItem : ViewModelBase
{
    public TimeMarker Marker { get; }

    public MarkerItem(TimeMarker marker) => this.Marker = marker;

    public string TimeText => TimingEngine.FormatTime(this.Marker.TimeMs);
    /// <summary>
    /// Offsets are zero-based, so offset 2 shows as "p.3".
    /// </summary>
    public string PageText => $"p.{this.Marker.PageOffset + 1}";
    public string PositionText => $"({this.Marker.X:0.00}, {this.Marker.Y:0.00})";

    [ObservableProperty]
    private bool _isCurrent;

    public void Refresh()
    {
        this.OnPropertyChanged(nameof(this.TimeText));
        this.OnPropertyChanged(nameof(this.PageText));
        this.OnPropertyChanged(nameof(this.PositionText));
    }
}
