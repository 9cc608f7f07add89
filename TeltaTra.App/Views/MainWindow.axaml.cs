using Avalonia.Controls;
using Avalonia.Input;
using TeltaTra.App.ViewModels;

namespace TeltaTra.App.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // A key a child control already handled is left alone, and without a MainViewModel there
        // is nothing to go back in.
        if (e.Handled || DataContext is not MainViewModel main) return;
        if (e.Key == Key.Escape)
            e.Handled = main.GoBack();
        // F11 toggles the player's full display.
        else if (e.Key == Key.F11 && main.CurrentView == main.Player)
        {
            main.Player.ToggleFillDisplayCommand.Execute(null);
            e.Handled = true;
        }
    }
}
