using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using TeltaTra.App.ViewModels;

namespace TeltaTra.App.Views;

public partial class LibraryView : UserControl
{
    /// <summary>
    /// Builds the controls in code (LibraryView.Layout.cs); without this call the view stays empty.
    /// </summary>
    public LibraryView()
    {
        BuildLayout(this);
        // Files dropped anywhere go to the view model with the page or song item under the pointer.
        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            var target = (e.Source as StyledElement)?.DataContext;
            if (DataContext is LibraryViewModel vm && e.DataTransfer.TryGetFiles() is { } files)
                await vm.HandleDroppedFilesAsync(files, target as PageItemViewModel, target as SongItemViewModel);
        });
    }
}
