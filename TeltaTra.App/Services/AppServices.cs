/*
 * Acts as the app-wide registry of shared services. Initialize must run first, because every
 * non-nullable property holds null until it assigns them. Initialize prepares the directories and
 * loads settings before building the services that depend on them, and one instance id is shared
 * by the LAN bus and the transfer service. StartNetwork and StopNetwork bring the transfer
 * listener and the bus up and down together, and Shutdown releases everything before saving
 * settings.
 */
using System;
using System.IO;
using System.Net;
using Avalonia.Platform.Storage;
using TeltaTra.App.ViewModels;
using TeltaTra.Core.Audio;
using TeltaTra.Core.Networking;

namespace TeltaTra.App.Services;

public static class AppServices
{
    public static IPlatformServices Platform { get; private set; } = null!;
    public static AppSettings Settings { get; private set; } = null!;
    public static BookSession Session { get; private set; } = null!;
    public static DialogService Dialogs { get; private set; } = null!;
    public static PageRenderer Pages { get; private set; } = null!;
    public static IAudioPlayer Audio { get; private set; } = null!;
    public static LanBus Lan { get; private set; } = null!;
    public static TransferService Transfer { get; private set; } = null!;
    public static SyncService Sync { get; private set; } = null!;

    public static MainViewModel? Main { get; set; }
    public static IStorageProvider? Storage { get; set; }

    public static string? LoadedAudioPath { get; set; }

    /// <summary>
    /// These paths read Platform, so they are valid only after Initialize has set it.
    /// </summary>
    public static string LibraryDir => Path.Combine(Platform.AppDataDir, "library");
    public static string IncomingDir => Path.Combine(Platform.AppDataDir, "received");
    public static string TempDir => Path.Combine(Platform.CacheDir, "temp");

    public static void Initialize(IPlatformServices platform)
    {
        Platform = platform;
        // The directories are created before settings load and before TransferService receives
        // IncomingDir.
        Directory.CreateDirectory(platform.AppDataDir);
        Directory.CreateDirectory(platform.CacheDir);
        Directory.CreateDirectory(LibraryDir);
        Directory.CreateDirectory(IncomingDir);
        Directory.CreateDirectory(TempDir);

        Settings = AppSettings.Load(platform.AppDataDir);
        // A blank name is filled from the platform and saved, so the bus and transfers always get
        // a non-empty name.
        if (string.IsNullOrWhiteSpace(Settings.DeviceName))
        {
            Settings.DeviceName = platform.DefaultDeviceName;
            Settings.Save();
        }

        Session = new BookSession();
        Dialogs = new DialogService();
        Pages = new PageRenderer();
        Audio = platform.CreateAudioPlayer();
        // The stored volume is clamped, so 1.5 becomes 1 and -0.2 becomes 0.
        Audio.Volume = Math.Clamp(Settings.Volume, 0d, 1d);

        // A fresh id is generated on each Initialize call.
        string instanceId = Guid.NewGuid().ToString("N");
        Lan = new LanBus(instanceId, Settings.DeviceName)
        {
            Platform = platform.PlatformName,
            BroadcastAddress = IPAddress.Parse(Settings.BroadcastAddress),
        };
        // The provider reads Session.Book each time it is called, so it reports whichever book is
        // open at that moment.
        Lan.BookInfoProvider = () => (Session.Book.Id, Session.Book.Title);
        // The name is passed as a delegate, so a later rename is seen without rebuilding the
        // service.
        Transfer = new TransferService(instanceId, () => Settings.DeviceName, IncomingDir);
        Sync = new SyncService(Lan);
    }

    public static void StartNetwork()
    {
        // Calling this while the bus is already running does nothing.
        if (Lan.IsRunning) return;
        try
        {
            // Transfer starts first, so the port it actually bound can be given to the bus to
            // announce.
            Transfer.Start(Settings.TransferPort);
            Lan.TransferPort = Transfer.Port;
            Lan.LocalName = Settings.DeviceName;
            Lan.Start();
            Platform.NetworkActive(true);
        }
        catch (Exception ex)
        {
            // Errors go to the status line instead of being thrown; Main may still be null this
            // early. The bus is not running, so StopNetwork would not close the transfer
            // listener: it is closed here, and a later start opens it again.
            Transfer.Stop();
            Main?.SetStatus("Network unavailable: " + ex.Message);
        }
    }

    public static void StopNetwork()
    {
        if (!Lan.IsRunning) return;
        // Sync roles are ended while the bus is still running.
        Sync.StopLeading();
        Sync.StopFollowing();
        Lan.Stop();
        Transfer.Stop();
        Platform.NetworkActive(false);
    }

    public static void Shutdown()
    {
        // Each step is guarded so that a failure does not skip the later disposals; Save swallows
        // its own errors.
        try { StopNetwork(); } catch { }
        try { Audio.Dispose(); } catch { }
        try { Pages.Dispose(); } catch { }
        Settings.Save();
    }
}
