/*
 * Code-behind for the about view; its one handler copies the view model's original prompt to the
 * clipboard and reports the outcome through AppServices.Main when that is set.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using TeltaTra.App.Services;
using TeltaTra.App.ViewModels;

namespace TeltaTra.App.Views;

/// <summary>Name, version and original prompt of TeltaTra.</summary>
public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }

    /// <summary>Copies the original prompt to the clipboard.</summary>
    private async void OnCopyPrompt(object? sender, RoutedEventArgs e)
    {
        // The handler returns without a status message when the DataContext is not an
        // AboutViewModel or the view has no top-level clipboard.
        if (DataContext is not AboutViewModel vm) return;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;
        try
        {
            await clipboard.SetTextAsync(vm.OriginalPrompt);
            AppServices.Main?.SetStatus("Original prompt copied to the clipboard.");
        }
        catch (Exception ex)
        {
            // A failed copy becomes a status message instead of escaping the async void handler.
            AppServices.Main?.SetStatus($"Could not copy: {ex.Message}");
        }
    }
}
