using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using TeltaTra.Core.Timing;

namespace TeltaTra.App.Converters;

/// <summary>Shared value converters used by the XAML views.</summary>
public static class AppConverters
{
    /// <summary>
    /// Uses the same formatter as the unlabelled markers on PageCanvas, so times read alike
    /// everywhere.
    /// </summary>
    public static readonly IValueConverter TimeMs =
        new FuncValueConverter<double, string>(ms => TimingEngine.FormatTime(ms));

    /// <summary>Zero-based page index shown as a one-based page number.</summary>
    public static readonly IValueConverter PageNumber =
        new FuncValueConverter<int, string>(i => (i + 1).ToString(CultureInfo.InvariantCulture));

    public static readonly IValueConverter IsNotNull =
        new FuncValueConverter<object?, bool>(o => o != null);

    public static readonly IValueConverter IsNull =
        new FuncValueConverter<object?, bool>(o => o == null);

    public static readonly IValueConverter IsNotEmpty =
        new FuncValueConverter<string?, bool>(s => !string.IsNullOrEmpty(s));

    /// <summary>
    /// Unselected rows stay transparent; selected ones get a faint (alpha 50) blue tint.
    /// </summary>
    public static readonly IValueConverter SelectedSongBrush =
        new FuncValueConverter<bool, IBrush>(selected =>
        {
            if (!selected)
            {
                return Brushes.Transparent;
            }
            return new SolidColorBrush(Color.FromArgb(50, 0, 120, 215));
        });

    public static readonly IValueConverter MissingBrush =
        new FuncValueConverter<bool, IBrush>(missing => missing ? Brushes.OrangeRed : Brushes.Gray);

    public static readonly IValueConverter BoldIfTrue =
        new FuncValueConverter<bool, FontWeight>(b => b ? FontWeight.Bold : FontWeight.Normal);

    /// <summary>Step state: 1 = current, 2 = done, anything else = pending.</summary>
    public static readonly IValueConverter StepBrush =
        new FuncValueConverter<int, IBrush>(state => state switch
        {
            1 => new SolidColorBrush(Color.FromArgb(255, 0, 120, 215)),
            2 => new SolidColorBrush(Color.FromArgb(90, 48, 160, 48)),
            _ => new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)),
        });

    /// <summary>
    /// Any state other than current returns UnsetValue, so the binding falls back to the inherited
    /// foreground. Only the current step is forced to white, to read on the solid blue from
    /// StepBrush.
    /// </summary>
    public static readonly IValueConverter StepForeground =
        new FuncValueConverter<int, object>(state =>
        {
            if (state != 1)
            {
                return AvaloniaProperty.UnsetValue;
            }
            return Brushes.White;
        });

    public static readonly IValueConverter ItalicIfTrue =
        new FuncValueConverter<bool, FontStyle>(b => b ? FontStyle.Italic : FontStyle.Normal);

    /// <summary>
    /// Fill mode drops the gap between pages.
    /// </summary>
    public static readonly IValueConverter PageMargin =
        new FuncValueConverter<bool, Thickness>(fill => fill ? new Thickness(0) : new Thickness(2));

    public static readonly IValueConverter IsNonZero =
        new FuncValueConverter<int, bool>(i => i != 0);

    /// <summary>
    /// When false the row or column collapses to zero; when true it takes a share of the remaining
    /// space.
    /// </summary>
    public static readonly IValueConverter StarIfTrue =
        new FuncValueConverter<bool, GridLength>(b => b ? new GridLength(1, GridUnitType.Star) : new GridLength(0));

    /// <summary>
    /// Binary units, so 1,572,864 bytes shows as "1.5 MB". Kilobytes get no decimal place, and the
    /// decimal separator follows the current culture. Negative counts pass no threshold and print
    /// as plain bytes.
    /// </summary>
    public static readonly IValueConverter Bytes =
        new FuncValueConverter<long, string>(b =>
            b >= 1024L * 1024 * 1024 ? $"{b / (1024d * 1024 * 1024):0.0} GB"
            : b >= 1024L * 1024 ? $"{b / (1024d * 1024):0.0} MB"
            : b >= 1024L ? $"{b / 1024d:0} KB"
            : $"{b} B");
}
