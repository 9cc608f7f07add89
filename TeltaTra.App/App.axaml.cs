/*
 * Boots the Avalonia application by initializing shared services from the platform object, then
 * creating the main view model and starting its async startup. It then binds the view model to a
 * desktop window or a single view, depending on the lifetime. On desktop, shutdown requests also
 * shut the shared services down.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TeltaTra.App.Services;
using TeltaTra.App.ViewModels;
using TeltaTra.App.Views;

namespace TeltaTra.App;

public partial class App : Application
{
    // Set by each platform project before framework init: the platform-specific
    // implementation of the IPlatformServices abstraction.
    public static IPlatformServices? Platform { get; set; }

    public static string? StartupFile { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Services cannot be built without a platform, so startup stops here instead.
        if (Platform is null)
            throw new InvalidOperationException("App.Platform must be set by the platform project before startup.");

        AppServices.Initialize(Platform);

        MainViewModel main = new();
        AppServices.Main = main;
        // Not awaited, so the window or view is attached while startup continues.
        _ = main.StartupAsync();

        switch (ApplicationLifetime)
        {
            case IClassicDesktopStyleApplicationLifetime desktop:
                desktop.MainWindow = new MainWindow { DataContext = main };
                // Only the desktop lifetime gets this shutdown hook; the single-view branch
                // registers none.
                desktop.ShutdownRequested += (_, _) => AppServices.Shutdown();
                break;
            case ISingleViewApplicationLifetime single:
                single.MainView = new MainView { DataContext = main };
                break;
        }

        base.OnFrameworkInitializationCompleted();
    }
}
