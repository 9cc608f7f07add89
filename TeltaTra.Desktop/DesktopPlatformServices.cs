/*
 * Supplies the desktop's answers to the platform questions the app asks: per-user folders under
 * the roaming and local application-data roots, the machine name as the device name, a
 * LibVLC-backed audio player, and full-screen switching of the main window. Keeping the screen on
 * and network-activity notices do nothing here. SetImmersive remembers the window state it
 * replaces, so leaving full screen puts that state back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TeltaTra.App.Services;
using TeltaTra.Core.Audio;

namespace TeltaTra.Desktop;

/// <summary>The desktop's side of the platform seams: folders, audio and the full-screen window.</summary>
public sealed class DesktopPlatformServices : IPlatformServices
{
    /// <summary>
    /// Written only on entering immersive mode; it starts as Normal, so a window made full screen
    /// by other means returns to a normal window when immersive mode is turned off.
    /// </summary>
    private WindowState _beforeImmersive = WindowState.Normal;

    public string PlatformName =>
        OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";

    /// <summary>
    /// SpecialFolderOption.Create makes the root folder if it is missing; the app's own subfolder
    /// is only named here, not created.
    /// </summary>
    public string AppDataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "TeltaTra");

    public string CacheDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "TeltaTra", "cache");

    public string DefaultDeviceName => Environment.MachineName;

    /// <summary>A desktop reads picked files where they are.</summary>
    public bool CopyImportedFiles => false;

    public IAudioPlayer CreateAudioPlayer() => new VlcAudioPlayer();

    public void KeepScreenOn(bool on) { }

    public void SetImmersive(bool on)
    {
        // Without a classic desktop lifetime or a main window there is nothing to switch, so the
        // call does nothing.
        if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is not { } window)
            return;
        if (on)
        {
            _beforeImmersive = window.WindowState;
            window.WindowState = WindowState.FullScreen;
        }
        else if (window.WindowState == WindowState.FullScreen)
        {
            // Restoring happens only while the window is still full screen, so a window already
            // taken out of full screen keeps the state it has now.
            window.WindowState = _beforeImmersive;
        }
    }

    public void NetworkActive(bool active) { }
}
