/*
 * Turns a recent book's path into a list entry: its file name, and a no-argument command that
 * passes that path to the shared open command.
 */
using CommunityToolkit.Mvvm.Input;

namespace TeltaTra.App.ViewModels;

/// <summary>One entry in the Recent Books list.</summary>
public sealed class RecentBookItem
{
    public RecentBookItem(string path, IRelayCommand<string?> open)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        OpenCommand = new RelayCommand(() => open.Execute(path));
    }

    public string Path { get; }
    public string Name { get; }
    public IRelayCommand OpenCommand { get; }
}
