using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TeltaTra.App.Converters;
using TeltaTra.App.ViewModels;

namespace TeltaTra.App.Views;

public partial class LibraryView : UserControl
{
    public LibraryView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Builds one card per call. Every binding has no source, so the values come from the card's
    /// inherited DataContext, which is expected to be the song item.
    /// </summary>
    private static Control BuildSongCard()
    {
        var card = new Border
        {
            Width = 170,
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(6)
        };
        card.Bind(Border.BackgroundProperty,
            new Binding("IsSelectedSong") { Converter = AppConverters.SelectedSongBrush });

        var stack = new StackPanel { Spacing = 3 };
        card.Child = stack;

        var thumbnail = new Image();
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        thumbnail.Stretch = Stretch.Uniform;

        // Fixed 200 height with Uniform stretch keeps the thumbnail's aspect ratio, showing the
        // white background around it.
        stack.Children.Add(new Border
        {
            Height = 200,
            Background = Brushes.White,
            CornerRadius = new CornerRadius(3),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Child = thumbnail
        });

        var caption = new TextBlock();
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
        caption.FontWeight = FontWeight.SemiBold;
        caption.FontSize = 12;
        stack.Children.Add(caption);

        var subCaption = new TextBlock();
        subCaption.Bind(TextBlock.TextProperty, new Binding("SubCaption"));
        subCaption.Classes.Add("muted");
        subCaption.FontSize = 11;
        subCaption.TextTrimming = TextTrimming.CharacterEllipsis;
        stack.Children.Add(subCaption);

        var songTitle = new TextBlock();
        songTitle.Bind(TextBlock.TextProperty, new Binding("SongTitle"));
        songTitle.FontSize = 12;
        songTitle.TextTrimming = TextTrimming.CharacterEllipsis;
        // The "!" in the path negates IsInSong, so the converter gets true when the entry is
        // missing from the song. The font style below uses the same negated value, so colour and
        // italics always change together.
        songTitle.Bind(TextBlock.ForegroundProperty,
            new Binding("!IsInSong") { Converter = AppConverters.MissingBrush });
        songTitle.Bind(TextBlock.FontStyleProperty,
            new Binding("!IsInSong") { Converter = AppConverters.ItalicIfTrue });
        stack.Children.Add(songTitle);

        return card;
    }
}
