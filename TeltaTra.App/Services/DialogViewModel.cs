/*
 * Holds the state of a dialog: text, an optional input field, an optional number range, progress
 * and result buttons. Choose and Close both complete Completion through TrySetResult, so the first
 * result wins and later ones are ignored. A view model can therefore deliver only one result.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TeltaTra.App.Services;

/// <summary>
/// The Result string is what Completion receives when the button is chosen.
/// </summary>
public sealed class DialogButton
{
    public string Text { get; init; } = "";
    public string Result { get; init; } = "";
    public bool IsAccent { get; init; }
}

public sealed partial class DialogViewModel : ObservableObject
{
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _hasInput;
    [ObservableProperty] private string _inputLabel = "";
    [ObservableProperty] private string _inputText = "";
    [ObservableProperty] private bool _hasRange;
    [ObservableProperty] private string _fromLabel = "From";
    [ObservableProperty] private string _toLabel = "To";
    /// <summary>
    /// The range values and bounds default to 1, so the dialog always has a valid one-item range.
    /// </summary>
    [ObservableProperty] private decimal _rangeFrom = 1;
    [ObservableProperty] private decimal _rangeTo = 1;
    [ObservableProperty] private decimal _rangeMin = 1;
    [ObservableProperty] private decimal _rangeMax = 1;
    [ObservableProperty] private string _hint = "";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _showProgress;

    public ObservableCollection<DialogButton> Buttons { get; } = new();
    public TaskCompletionSource<string> Completion { get; } = new();

    [RelayCommand]
    private void Choose(DialogButton button) => Completion.TrySetResult(button.Result);

    /// <summary>
    /// Closing without a result gives an empty string.
    /// </summary>
    public void Close(string result = "") => Completion.TrySetResult(result);
}
