using TeltaTra.Core.Audio;

namespace TeltaTra.App.Services;

// Platform seams the shared code calls but each platform implements.
public interface IPlatformServices
{
    string PlatformName { get; }
    string AppDataDir { get; }
    string CacheDir { get; }
    string DefaultDeviceName { get; }
    bool CopyImportedFiles { get; }
    IAudioPlayer CreateAudioPlayer();
    /// <summary>
    /// True asks the platform to keep the screen awake, and false gives that up again.
    /// </summary>
    void KeepScreenOn(bool on);
    void SetImmersive(bool on);
    // Signals whether the app is currently using the network, so a platform
    // can keep it alive; a no-op where that isn't needed.
    void NetworkActive(bool active);
}
