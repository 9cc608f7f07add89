using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using TeltaTra.App.Converters;

namespace TeltaTra.App.Views;

public partial class LibraryView : UserControl
{
    private static void BuildLayout(LibraryView view)
    {
        // With no XAML, nothing creates a name scope for this view, so one is built by hand. The
        // view itself is registered as "Root" so name lookups in this scope can reach it.
        var nameScope = new NameScope();
        view.Name = "Root";
        nameScope.Register("Root", view);
        // Drop events from any child bubble up to the view. Enabling drop here lets a file land
        // anywhere in the Library.
        DragDrop.SetAllowDrop(view, true);

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        view.Content = root;

        // Top toolbar
        var toolbar = new Border { Padding = new Thickness(8, 6, 8, 6), Classes = { "navbar" } };
        Grid.SetRow(toolbar, 0);
        root.Children.Add(toolbar);

        var toolbarPanel = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 6 };
        toolbar.Child = toolbarPanel;

        toolbarPanel.Children.Add(CommandButton("New", "NewBookCommand", "Start an empty book"));
        toolbarPanel.Children.Add(CommandButton("Open…", "OpenBookCommand", "Open a .pmbook file"));

        var recentButton = new Button { Content = "Recent ▾" };
        // The button is disabled when there are no recent books, so an empty flyout cannot be
        // opened.
        recentButton.Bind(InputElement.IsEnabledProperty, new Binding("HasRecent"));
        ToolTip.SetTip(recentButton, "Books you opened or saved recently");
        var recentFlyout = new MenuFlyout();
        // A flyout has no DataContext of its own, so the list is read through the view.
        recentFlyout.Bind(MenuFlyout.ItemsSourceProperty, new Binding("DataContext.RecentBooks") { Source = view });
        // Each generated recent-book item needs bindings to its own entry, which a container theme
        // provides. BasedOn keeps the app's MenuItem look. If no such resource is found, BasedOn
        // is null and the items lose their base template.
        var recentItemTheme = new ControlTheme(typeof(MenuItem))
        {
            BasedOn = Application.Current?.FindResource(typeof(MenuItem)) as ControlTheme
        };
        // Setter bindings are resolved against each container's DataContext, which is one entry of
        // RecentBooks. That entry is expected to have Name, OpenCommand and Path.
        recentItemTheme.Setters.Add(new Setter(HeaderedSelectingItemsControl.HeaderProperty, new Binding("Name")));
        recentItemTheme.Setters.Add(new Setter(MenuItem.CommandProperty, new Binding("OpenCommand")));
        recentItemTheme.Setters.Add(new Setter(ToolTip.TipProperty, new Binding("Path")));
        recentFlyout.ItemContainerTheme = recentItemTheme;
        recentButton.Flyout = recentFlyout;
        toolbarPanel.Children.Add(recentButton);

        toolbarPanel.Children.Add(CommandButton("💾 Save (with media)", "SaveEmbeddedCommand",
            "Self-contained .pmbook: PDF and audio are embedded, easy to transfer"));
        toolbarPanel.Children.Add(CommandButton("🔗 Save (links only)", "SaveLinksCommand",
            "Small .pmbook that only points at the PDF and audio files"));

        var saveAsFlyout = new MenuFlyout();
        saveAsFlyout.Items.Add(CommandMenuItem("With media embedded…", "SaveEmbeddedAsCommand"));
        saveAsFlyout.Items.Add(CommandMenuItem("Links only…", "SaveLinksAsCommand"));
        toolbarPanel.Children.Add(new Button { Content = "Save as ▾", Flyout = saveAsFlyout });

        toolbarPanel.Children.Add(new Border
        {
            Width = 1,
            Background = Brushes.Gray,
            Opacity = 0.4,
            Margin = new Thickness(4, 0, 4, 0)
        });

        var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        titlePanel.Children.Add(new TextBlock { Text = "Book title:", Classes = { "label" } });
        var titleBox = new TextBox { MinWidth = 200 };
        titleBox.Bind(TextBox.TextProperty, new Binding("BookTitle") { Mode = BindingMode.TwoWay });
        titlePanel.Children.Add(titleBox);
        toolbarPanel.Children.Add(titlePanel);

        // Main area
        var mainGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("360,4,*") };
        Grid.SetRow(mainGrid, 1);
        root.Children.Add(mainGrid);

        // Left column
        var leftGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetColumn(leftGrid, 0);
        mainGrid.Children.Add(leftGrid);

        var stepsPanel = new WrapPanel { ItemSpacing = 4, LineSpacing = 4, Margin = new Thickness(8, 8, 8, 4) };
        Grid.SetRow(stepsPanel, 0);
        // There are four badges, each bound to its own StepNState. Adding a step needs a matching
        // state property on the view model.
        stepsPanel.Children.Add(StepBadge("1 · PDF", "Step1State"));
        stepsPanel.Children.Add(StepBadge("2 · Songs", "Step2State"));
        stepsPanel.Children.Add(StepBadge("3 · Recordings", "Step3State"));
        stepsPanel.Children.Add(StepBadge("4 · Timing", "Step4State"));
        leftGrid.Children.Add(stepsPanel);

        var leftScroll = new ScrollViewer { Padding = new Thickness(8, 4, 8, 8) };
        Grid.SetRow(leftScroll, 1);
        leftGrid.Children.Add(leftScroll);

        var sectionsPanel = new StackPanel { Spacing = 4 };
        leftScroll.Content = sectionsPanel;

        // Section 1: sheet music
        var pdfSection = new Border { Classes = { "section" } };
        sectionsPanel.Children.Add(pdfSection);
        var pdfPanel = new StackPanel { Spacing = 6 };
        pdfSection.Child = pdfPanel;

        pdfPanel.Children.Add(new TextBlock
        {
            Classes = { "h2" },
            Margin = new Thickness(0),
            Text = "1 · Sheet music (PDF)"
        });

        var pageCountText = new TextBlock { Classes = { "muted" }, FontSize = 12 };
        pageCountText.Bind(TextBlock.TextProperty, new Binding("PageCountText"));
        pdfPanel.Children.Add(pageCountText);

        // The template ignores the item and the data-template arguments and builds a fresh control
        // for every document. Its bindings resolve through the DataContext that the ItemsControl
        // assigns.
        var documentsList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateDocumentItem())
        };
        documentsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Documents"));
        pdfPanel.Children.Add(documentsList);

        var addPdfButton = CommandButton("📄 Add PDF…", "AddPdfCommand");
        // BindClass adds "accent" only while IsStep1 is true. Each step's main button is
        // highlighted this way, so the current step stands out.
        addPdfButton.BindClass("accent", new Binding("IsStep1"), null);
        addPdfButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        addPdfButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        ToolTip.SetTip(addPdfButton, "Add a PDF with sheet music (or drop the file anywhere in the Library)");
        pdfPanel.Children.Add(addPdfButton);

        // Section 2: songs
        var songsSection = new Border { Classes = { "section" } };
        // The songs section stays hidden until at least one PDF page exists.
        songsSection.Bind(Visual.IsVisibleProperty, new Binding("HasPages"));
        sectionsPanel.Children.Add(songsSection);
        var songsPanel = new StackPanel { Spacing = 6 };
        songsSection.Child = songsPanel;

        var songsHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var songsTitle = new TextBlock
        {
            Classes = { "h2" },
            Margin = new Thickness(0),
            Text = "2 · Songs",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(songsTitle, 0);
        songsHeader.Children.Add(songsTitle);
        var addSongButton = CommandButton("➕ Add song", "AddSongCommand");
        Grid.SetColumn(addSongButton, 1);
        addSongButton.BindClass("accent", new Binding("IsStep2"), null);
        ToolTip.SetTip(addSongButton, "Define a song: its title and which pages belong to it");
        songsHeader.Children.Add(addSongButton);
        songsPanel.Children.Add(songsHeader);

        var songsHelp = new TextBlock { Classes = { "muted" }, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        songsHelp.Bind(TextBlock.TextProperty, new Binding("SongsHelpText"));
        songsPanel.Children.Add(songsHelp);

        var songsList = new ListBox
        {
            MaxHeight = 300,
            Name = "SongsList",
            AutoScrollToSelectedItem = false,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateSongItem())
        };
        songsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Songs"));
        // The binding is two-way, so clicking a song sets SelectedSong, and setting it in code
        // moves the highlight.
        songsList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSong") { Mode = BindingMode.TwoWay });
        nameScope.Register("SongsList", songsList);
        ToolTip.SetTip(songsList, "Drop MP3 files onto a song to add them as its recordings");
        songsPanel.Children.Add(songsList);

        var selectedSongBorder = new Border { Classes = { "selected-song" } };
        // The selected-song block is hidden when nothing is selected. This keeps the
        // SelectedSong.* bindings below from showing empty text.
        selectedSongBorder.Bind(Visual.IsVisibleProperty, new Binding("HasSelectedSong"));
        songsPanel.Children.Add(selectedSongBorder);
        var selectedSongPanel = new StackPanel { Spacing = 6 };
        selectedSongBorder.Child = selectedSongPanel;

        selectedSongPanel.Children.Add(new TextBlock { Text = "Selected song", Classes = { "muted" }, FontSize = 11 });

        var selectedSongTitle = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 15,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        selectedSongTitle.Bind(TextBlock.TextProperty, new Binding("SelectedSong.Title"));
        selectedSongPanel.Children.Add(selectedSongTitle);

        var selectedSongPages = new TextBlock { Classes = { "muted" }, FontSize = 12 };
        selectedSongPages.Bind(TextBlock.TextProperty, new Binding("SelectedSong.PagesText"));
        selectedSongPanel.Children.Add(selectedSongPages);

        var songActions = new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };
        selectedSongPanel.Children.Add(songActions);

        var playButton = CommandButton("▶ Play", "PlaySongCommand", "Open this song in the player");
        playButton.Classes.Add("accent");
        // The command's CanExecute applies as well. The button is enabled only when both allow it
        // and the song has recordings.
        playButton.Bind(InputElement.IsEnabledProperty, new Binding("SelectedSongHasRecordings"));
        songActions.Children.Add(playButton);

        var editTimingButton = CommandButton("⏱ Edit timing…", "EditTimingCommand",
            "Mark when each page starts in the recording and add markers (needs a recording)");
        editTimingButton.Bind(InputElement.IsEnabledProperty, new Binding("SelectedSongHasRecordings"));
        editTimingButton.BindClass("accent", new Binding("IsStep4"), null);
        songActions.Children.Add(editTimingButton);

        songActions.Children.Add(CommandButton("Rename", "RenameSongCommand"));
        songActions.Children.Add(CommandButton("Pages…", "EditSongPagesCommand", "Change the first and last page of this song"));
        songActions.Children.Add(CommandButton("Remove", "RemoveSongCommand", "Remove the song (the PDF pages stay)"));

        selectedSongPanel.Children.Add(new TextBlock
        {
            Text = "3 · Recordings of this song",
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 8, 0, 0)
        });
        selectedSongPanel.Children.Add(new TextBlock
        {
            Text = "Drop MP3 files onto the song, or:",
            Classes = { "muted" },
            FontSize = 12
        });

        var recordingActions = new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };
        selectedSongPanel.Children.Add(recordingActions);

        var addMp3Button = CommandButton("🎵 Add MP3…", "AddRecordingCommand");
        addMp3Button.BindClass("accent", new Binding("IsStep3"), null);
        ToolTip.SetTip(addMp3Button, "Add one or more audio files to this song");
        recordingActions.Children.Add(addMp3Button);
        recordingActions.Children.Add(CommandButton("🌐 Add from URL…", "AddRecordingUrlCommand",
            "Direct link to an audio file on the web (https://…/song.mp3)"));

        var recordingsList = new ListBox
        {
            MaxHeight = 220,
            AutoScrollToSelectedItem = false,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateRecordingItem())
        };
        // The binding goes through SelectedSong. When nothing is selected, the path yields no
        // value and the list has no items.
        recordingsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedSong.Recordings"));
        recordingsList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedRecording") { Mode = BindingMode.TwoWay });
        recordingsList.Bind(Visual.IsVisibleProperty, new Binding("SelectedSongHasRecordings"));
        selectedSongPanel.Children.Add(recordingsList);

        var selectedRecordingActions = new WrapPanel { ItemSpacing = 4, LineSpacing = 4 };
        // The rename, remove and locate actions apply only to the selected recording, so the bar
        // is hidden without one.
        selectedRecordingActions.Bind(Visual.IsVisibleProperty, new Binding("HasSelectedRecording"));
        selectedSongPanel.Children.Add(selectedRecordingActions);

        selectedRecordingActions.Children.Add(new TextBlock
        {
            Text = "Selected recording:",
            Classes = { "label" },
            FontSize = 12,
            Opacity = 0.7
        });

        var renameRecordingButton = CommandButton("Rename", "RenameRecordingCommand", "e.g. Vocals, Piano, Click track");
        renameRecordingButton.FontSize = 12;
        selectedRecordingActions.Children.Add(renameRecordingButton);

        var removeRecordingButton = CommandButton("Remove", "RemoveRecordingCommand");
        removeRecordingButton.FontSize = 12;
        selectedRecordingActions.Children.Add(removeRecordingButton);

        var locateButton = CommandButton("Locate file…", "LocateRecordingCommand",
            "The audio file was moved: point the recording at it again");
        locateButton.FontSize = 12;
        // The Locate button appears only when the selected recording's file is reported missing.
        locateButton.Bind(Visual.IsVisibleProperty, new Binding("SelectedRecordingIsMissing"));
        selectedRecordingActions.Children.Add(locateButton);

        // Splitter
        var splitter = new GridSplitter { Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1);
        mainGrid.Children.Add(splitter);

        // Right column
        var rightGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        Grid.SetColumn(rightGrid, 2);
        mainGrid.Children.Add(rightGrid);

        var hintBar = new Border { Classes = { "hintbar" } };
        Grid.SetRow(hintBar, 0);
        var hintText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        hintText.Bind(TextBlock.TextProperty, new Binding("StepHint"));
        hintBar.Child = hintText;
        rightGrid.Children.Add(hintBar);

        var pageBar = new Border { Padding = new Thickness(8, 6, 8, 6), Classes = { "navbar" } };
        Grid.SetRow(pageBar, 1);
        // The page bar, with its song start and end actions, appears only while a page is
        // selected.
        pageBar.Bind(Visual.IsVisibleProperty, new Binding("HasSelectedPage"));
        rightGrid.Children.Add(pageBar);

        var pageActions = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
        pageBar.Child = pageActions;

        var pageInfo = new TextBlock { FontWeight = FontWeight.SemiBold, Classes = { "label" } };
        pageInfo.Bind(TextBlock.TextProperty, new Binding("SelectedPageInfo"));
        pageActions.Children.Add(pageInfo);

        var newSongHereButton = CommandButton("🎶 New song starts here", "AddSongAtPageCommand",
            "Define a new song that begins on this page");
        // The command receives the selected page item as its parameter, not the song.
        newSongHereButton.Bind(Button.CommandParameterProperty, new Binding("SelectedPage"));
        newSongHereButton.Bind(Visual.IsVisibleProperty, new Binding("CanStartSongAtSelectedPage"));
        pageActions.Children.Add(newSongHereButton);

        // This button is built without CommandButton because its label is bound (SetStartText) and
        // not fixed.
        var setStartButton = new Button();
        setStartButton.Bind(ContentControl.ContentProperty, new Binding("SetStartText"));
        setStartButton.Bind(Button.CommandProperty, new Binding("SetSongStartCommand"));
        setStartButton.Bind(Button.CommandParameterProperty, new Binding("SelectedPage"));
        setStartButton.Bind(Visual.IsVisibleProperty, new Binding("CanSetSelectedSongStart"));
        ToolTip.SetTip(setStartButton, "Make this page the first page of the selected song");
        pageActions.Children.Add(setStartButton);

        var setEndButton = new Button();
        setEndButton.Bind(ContentControl.ContentProperty, new Binding("SetEndText"));
        setEndButton.Bind(Button.CommandProperty, new Binding("SetSongEndCommand"));
        setEndButton.Bind(Button.CommandParameterProperty, new Binding("SelectedPage"));
        setEndButton.Bind(Visual.IsVisibleProperty, new Binding("CanSetSelectedSongEnd"));
        ToolTip.SetTip(setEndButton, "Make this page the last page of the selected song");
        pageActions.Children.Add(setEndButton);

        // A plain Panel stacks all its children in one cell, so their order sets the z-order. The
        // empty state and the page list come first, and the busy overlay is added last so it draws
        // over both.
        var pagesArea = new Panel();
        Grid.SetRow(pagesArea, 2);
        rightGrid.Children.Add(pagesArea);

        var emptyState = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12,
            MaxWidth = 460
        };
        // The "!" negates HasPages, so the empty state and the page list (shown on HasPages) are
        // never visible together.
        emptyState.Bind(Visual.IsVisibleProperty, new Binding("!HasPages"));
        pagesArea.Children.Add(emptyState);

        emptyState.Children.Add(new TextBlock
        {
            Text = "📄",
            FontSize = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.6
        });
        emptyState.Children.Add(new TextBlock
        {
            Text = "Start with your sheet music",
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        emptyState.Children.Add(new TextBlock
        {
            Text = "Add the PDF that contains the songs. One PDF can hold many songs; you will mark where each song starts and ends in the next step.",
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        });

        var bigAddPdfButton = CommandButton("📄 Add PDF…", "AddPdfCommand");
        bigAddPdfButton.Classes.Add("accent");
        bigAddPdfButton.Classes.Add("big");
        bigAddPdfButton.FontSize = 18;
        bigAddPdfButton.HorizontalAlignment = HorizontalAlignment.Center;
        emptyState.Children.Add(bigAddPdfButton);

        emptyState.Children.Add(new TextBlock
        {
            Text = "…or drop a PDF file anywhere in this window.",
            Classes = { "muted" },
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 12
        });

        var pagesList = new ListBox
        {
            Background = Brushes.Transparent,
            Name = "PagesList",
            ItemsPanel = new FuncTemplate<Panel?>(CreatePagesPanel),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreatePageItem())
        };
        pagesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Pages"));
        // The binding is two-way, so a page picked in the list becomes SelectedPage, which drives
        // the page bar and its button parameters.
        pagesList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedPage") { Mode = BindingMode.TwoWay });
        nameScope.Register("PagesList", pagesList);
        pagesList.Bind(Visual.IsVisibleProperty, new Binding("HasPages"));
        // The style is added to this list's own Styles, so the tighter padding and margin reach
        // only the page items. Other lists keep their theme spacing.
        var pageItemStyle = new Style(x => x.OfType<ListBoxItem>());
        pageItemStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(4)));
        pageItemStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(2)));
        pagesList.Styles.Add(pageItemStyle);
        pagesArea.Children.Add(pagesList);

        // The colour is ARGB. Alpha 0x66 is 102 of 255, about 40% black, so the pages stay visible
        // underneath. Because the overlay has a non-null background, it also takes hit tests and
        // blocks clicks on the pages while busy.
        var busyOverlay = new Border { Background = new SolidColorBrush(Color.FromUInt32(0x66000000)) };
        busyOverlay.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
        pagesArea.Children.Add(busyOverlay);

        var busyPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8
        };
        busyOverlay.Child = busyPanel;
        busyPanel.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 240 });
        var busyText = new TextBlock { Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
        busyText.Bind(TextBlock.TextProperty, new Binding("BusyText"));
        busyPanel.Children.Add(busyText);

        // The scope is attached only after every control is registered. Once Complete runs,
        // Avalonia rejects further registrations, so any new named control must be registered
        // above this point.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();

        // A null tip leaves the tooltip unset instead of showing an empty one.
        static Button CommandButton(string content, string commandPath, string? tip = null)
        {
            var button = new Button { Content = content };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            if (tip != null)
            {
                ToolTip.SetTip(button, tip);
            }
            return button;
        }

        static MenuItem CommandMenuItem(string header, string commandPath)
        {
            var item = new MenuItem { Header = header };
            item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
            return item;
        }

        // The same state path is bound twice with two different converters. This keeps background
        // and foreground in step for each state value.
        static Border StepBadge(string text, string statePath)
        {
            var badge = new Border { Classes = { "step" } };
            badge.Bind(Border.BackgroundProperty, new Binding(statePath) { Converter = AppConverters.StepBrush });
            var label = new TextBlock { Text = text, FontSize = 12 };
            label.Bind(TextBlock.ForegroundProperty, new Binding(statePath) { Converter = AppConverters.StepForeground });
            badge.Child = label;
            return badge;
        }
    }
}
