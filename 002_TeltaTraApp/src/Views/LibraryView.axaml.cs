using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TeltaTra.App.Views;

public partial class LibraryView : UserControl
{
    /// <summary>
    /// Builds the controls from LibraryView.axaml; without this call the view stays empty.
    /// </summary>
    public LibraryView() => AvaloniaXamlLoader.Load(this);
}
