/*
 * Builds, in code, the item controls for the library view's lists: page cards, PDF rows, song rows
 * and recording rows, plus the wrapping panel that holds the page cards. Each factory call returns
 * a new control tree. Most bindings name no source, so they read from whatever DataContext the
 * list gives the item. The PDF row's buttons instead reach up to the enclosing LibraryView for
 * their commands and pass their own item as the parameter. Flags become brushes and font styles
 * through AppConverters.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using TeltaTra.App.Converters;

namespace TeltaTra.App.Views;

public partial class LibraryView : UserControl
{
    /// <summary>
    /// Builds one card per call. Every binding has no source, so the values come from the card's
    /// inherited DataContext, which is expected to be the page item.
    /// </summary>
    private static Control CreatePageItem()
    {
        var card = new Border
        {
            Width = 170,
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(6)
        };
        // The brush comes from the SelectedSongBrush converter, so the card's look follows
        // IsSelectedSong whenever that value changes, without the card being rebuilt.
        card.Bind(Border.BackgroundProperty,
            new Binding("IsSelectedSong") { Converter = AppConverters.SelectedSongBrush });

        var stack = new StackPanel { Spacing = 3 };
        card.Child = stack;

        var thumbnail = new Image();
        thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        // Uniform keeps the page's aspect ratio. The card is 170 wide with 4 of padding on each
        // side, so the frame is 162 wide, and the image fits in about 160 by 198 inside the
        // frame's 1-pixel border.
        thumbnail.Stretch = Stretch.Uniform;

        // The frame's fixed 200 height keeps every card in a row the same size, whatever the
        // page's shape; the white background shows where Uniform leaves space around the page.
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
        songTitle.Bind(TextBlock.ForegroundProperty,
            new Binding("!IsInSong") { Converter = AppConverters.MissingBrush });
        songTitle.Bind(TextBlock.FontStyleProperty,
            new Binding("!IsInSong") { Converter = AppConverters.ItalicIfTrue });
        stack.Children.Add(songTitle);

        return card;
    }

    /// <summary>A PDF of the book: its name, its page count, and ↑ ↓ ✕ on the view's own commands.</summary>
    private static Control CreateDocumentItem()
    {
        // The star column gives the name whatever width the three Auto button columns leave, so a
        // long name is trimmed rather than pushing the buttons out.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), Margin = new Thickness(0, 2) };
        var text = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var pages = new TextBlock { Classes = { "muted" }, FontSize = 12 };
        // StringFormat turns a PageCount of 12 into "12 pages".
        pages.Bind(TextBlock.TextProperty, new Binding("PageCount") { StringFormat = "{0} pages" });
        text.Children.Add(name);
        text.Children.Add(pages);
        grid.Children.Add(text);
        AddIconButton(grid, 1, "↑", "MoveDocumentUpCommand", "Move up");
        AddIconButton(grid, 2, "↓", "MoveDocumentDownCommand", "Move down");
        AddIconButton(grid, 3, "✕", "RemoveDocumentCommand", "Remove this PDF from the book");
        return grid;

        static void AddIconButton(Grid grid, int column, string content, string command, string tip)
        {
            var button = new Button { Content = content, Classes = { "icon" } };
            // The item's DataContext is the PDF itself, so the command is looked up on the
            // DataContext of the nearest LibraryView ancestor instead; this resolves once the row
            // sits inside that view.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + command)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(LibraryView) },
            });
            // A Binding with no path binds to the DataContext itself, so the command receives this
            // row's PDF and can tell which one to move or remove.
            button.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(button, tip);
            Grid.SetColumn(button, column);
            grid.Children.Add(button);
        }
    }

    /// <summary>A song in the Songs list: its title, summary, and 🎵 when it has recordings.</summary>
    private static Control CreateSongItem()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var text = new StackPanel();
        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        var summary = new TextBlock { Classes = { "muted" }, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        text.Children.Add(title);
        text.Children.Add(summary);
        grid.Children.Add(text);
        var note = new TextBlock { Text = "🎵", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Opacity = 0.7 };
        // The note shows only while HasRecordings is true; a hidden control takes no space, so the
        // Auto column shrinks to nothing.
        note.Bind(Visual.IsVisibleProperty, new Binding("HasRecordings"));
        Grid.SetColumn(note, 1);
        grid.Children.Add(note);
        return grid;
    }

    /// <summary>A recording of the selected song: name, file and a status coloured when the file is missing.</summary>
    private static Control CreateRecordingItem()
    {
        var stack = new StackPanel();
        var name = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        var file = new TextBlock { Classes = { "muted" }, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        file.Bind(TextBlock.TextProperty, new Binding("FileName"));
        // The status wraps rather than trimming, so the whole message stays readable in a narrow
        // list.
        var status = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        // Unlike the page card, IsMissing goes to MissingBrush without negation.
        status.Bind(TextBlock.ForegroundProperty, new Binding("IsMissing") { Converter = AppConverters.MissingBrush });
        stack.Children.Add(name);
        stack.Children.Add(file);
        stack.Children.Add(status);
        return stack;
    }

    /// <summary>The page thumbnails wrap across the width of the view.</summary>
    private static Panel CreatePagesPanel() => new WrapPanel();
}
