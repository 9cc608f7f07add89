using System;
using System.IO;
using System.Reflection;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeltaTra.App.Services;

namespace TeltaTra.App.ViewModels;

/// <summary>
/// The data behind the Help, About and Credits screen: the application version,
/// its description and acknowledgements — and, because openness counts for
/// something, the exact prompt this application was built from, available to
/// read from within it.
/// </summary>
public sealed partial class AboutViewModel : ViewModelBase
{
    private string? _originalPrompt;

    [ObservableProperty]
    private bool _showPrompt;
    
    public string AppName => "TeltaTra";
    
    public string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
    
    public string Author => "Alex Morgan";
    
    public string Platform => AppServices.Platform.PlatformName;
    
    public string DataFolder => AppServices.Platform.AppDataDir;

    public string Description => 
        "TeltaTra links PDF sheet music with audio recordings. Import a PDF and " +
        "MP3s, mark where each page and each line starts in the recording, then play: the " +
        "pages turn themselves and the part being played is highlighted. Books can be saved " +
        "with the media embedded or as lightweight link files, sent to other devices on the " +
        "local network, and played back in sync across devices.";
    
    public string Credits => 
        "Built by Alex Morgan with the assistance of Claude (Anthropic).\n\n" +
        "Open source components: Avalonia UI (MIT), PDFium (BSD), LibVLC / LibVLCSharp " +
        "(LGPL), CommunityToolkit.Mvvm (MIT).";
    
    /// <summary>Label for the control that shows or hides the original prompt.</summary>
    public string PromptButtonText => ShowPrompt ? "Hide the original prompt" : "Show the original prompt";
    
    /// <summary>
    /// The instructions this application was developed from, read from the
    /// bundled asset on first use. If it cannot be read, say so rather than
    /// leaving the panel blank.
    /// </summary>
    public string OriginalPrompt
    {
        get
        {
            // Whatever was stored first, text or failure message, is returned from then on, so the
            // asset is opened at most once per view model.
            if (_originalPrompt != null) return _originalPrompt;

            try
            {
                var uri = new Uri("avares://TeltaTra.App/Assets/original-prompt.txt");
                using var stream = AssetLoader.Open(uri);
                using var reader = new StreamReader(stream);
                _originalPrompt = reader.ReadToEnd().Trim();
            }
            catch (Exception ex)
            {
                // Any failure becomes the panel text and is cached, so there is no retry until a
                // new AboutViewModel is created.
                _originalPrompt = "The original prompt could not be loaded: " + ex.Message;
            }
            
            return _originalPrompt;
        }
    }

    [RelayCommand]
    private void TogglePrompt() => ShowPrompt = !ShowPrompt;

    /// <summary>
    /// PromptButtonText is computed, so it needs its own change notification whenever ShowPrompt
    /// flips, or the label would go stale.
    /// </summary>
    partial void OnShowPromptChanged(bool value) => OnPropertyChanged(nameof(PromptButtonText));
}
