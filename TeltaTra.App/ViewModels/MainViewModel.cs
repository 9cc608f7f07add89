/*
 * Runs the main app shell: it owns the library, player, share and about view models, tracks which
 * one is on screen, and keeps a back stack so pushed screens such as the timing editor can be
 * unwound. Navigation deactivates the outgoing view and activates the incoming one when either
 * implements IActivatable, then updates the tab-selection flags. Title is computed from the shared
 * book session and refreshed from its events. The save helpers ask before an unsaved book is
 * replaced, and let a received book be moved or copied to a chosen location before it is opened.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TeltaTra.App.Services;
using TeltaTra.Core.Packaging;

namespace TeltaTra.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Holds views pushed by NavigateTo with pushBack; any navigation without pushBack clears it,
    /// so it only holds the chain behind an opened sub-screen.
    /// </summary>
    private readonly Stack<object> _backStack = new();

    [ObservableProperty] private string _statusText = "Ready";
    [ObservableProperty] private object? _currentView;
    [ObservableProperty] private string _selectedTab = "library";
    [ObservableProperty] private bool _isLibrarySelected = true;
    [ObservableProperty] private bool _isPlayerSelected;
    [ObservableProperty] private bool _isShareSelected;
    [ObservableProperty] private bool _isAboutSelected;
    [ObservableProperty] private bool _isImmersive;

    public LibraryViewModel Library { get; }
    public PlayerViewModel Player { get; }
    public ShareViewModel Share { get; }
    public AboutViewModel About { get; }
    public DialogService Dialogs => AppServices.Dialogs;
    public BookSession Session => AppServices.Session;

    /// <summary>
    /// A dirty book titled "Notes" gives "* Notes - TeltaTra".
    /// </summary>
    public string Title => (Session.IsDirty ? "* " : "") + Session.Book.Title + " - TeltaTra";

    public MainViewModel()
    {
        Library = new LibraryViewModel();
        Player = new PlayerViewModel();
        Share = new ShareViewModel();
        About = new AboutViewModel();

        // Title has no backing field, so every session change must raise its notification by hand.
        Session.PropertyChanged += (_, _) => OnPropertyChanged(nameof(Title));
        Session.BookReplaced += () => OnPropertyChanged(nameof(Title));
        Session.BookChanged += () => OnPropertyChanged(nameof(Title));

        NavigateTo(Library);
    }

    public async Task StartupAsync()
    {
        var settings = AppServices.Settings;
        if (settings.NetworkEnabled) AppServices.StartNetwork();
        // A file given at startup takes precedence over the last opened book; a missing file is
        // skipped silently, and a load failure only reaches the status bar.
        var startup = App.StartupFile ?? settings.LastBookPath;
        if (!string.IsNullOrEmpty(startup) && File.Exists(startup))
        {
            try { await Library.LoadBookFromPathAsync(startup); }
            catch (Exception ex) { SetStatus($"Could not reopen last book: {ex.Message}"); }
        }
    }

    public void SetStatus(string text)
    {
        // StatusText is bound to the UI, so calls from background threads are posted to the UI
        // thread instead of set directly.
        if (Dispatcher.UIThread.CheckAccess()) StatusText = text;
        else Dispatcher.UIThread.Post(() => StatusText = text);
    }

    public void SetImmersive(bool on)
    {
        // Skips the platform call when nothing changes; a platform failure is swallowed, leaving
        // IsImmersive set regardless.
        if (IsImmersive == on) return;
        IsImmersive = on;
        try { AppServices.Platform.SetImmersive(on); } catch { }
    }

    // ---------- Navigation ----------
    public void NavigateTo(object view, bool pushBack = false)
    {
        // Navigating to the view already shown does nothing: no deactivate and activate cycle, and
        // the back stack is kept.
        if (CurrentView == view) return;
        if (CurrentView is IActivatable oldActivatable) oldActivatable.Deactivate();
        if (pushBack && CurrentView != null) _backStack.Push(CurrentView);
        else if (!pushBack) _backStack.Clear();
        CurrentView = view;
        if (view is IActivatable newActivatable) newActivatable.Activate();
        // The timing editor is reached from the library, so it keeps the library tab highlighted.
        IsLibrarySelected = view is LibraryViewModel || view is TimingEditorViewModel;
        IsPlayerSelected = view is PlayerViewModel;
        IsShareSelected = view is ShareViewModel;
        IsAboutSelected = view is AboutViewModel;
    }

    public bool GoBack()
    {
        // Back is consumed in priority order: an open dialog, then immersive mode, then the back
        // stack, then a return to the library.
        if (Dialogs.Current != null) { Dialogs.Current.Close("cancel"); return true; }
        if (IsImmersive) { Player.FillDisplay = false; return true; }
        if (_backStack.Count > 0)
        {
            var prev = _backStack.Pop();
            if (CurrentView is IActivatable a) a.Deactivate();
            CurrentView = prev;
            if (prev is IActivatable n) n.Activate();
            // Only the library flag is recomputed here; the other tab flags keep their previous
            // values.
            IsLibrarySelected = prev is LibraryViewModel;
            return true;
        }
        if (CurrentView is not LibraryViewModel)
        {
            NavigateTo(Library);
            return true;
        }
        // False only when already on the library with nothing to unwind, leaving the caller to
        // handle back itself.
        return false;
    }

    [RelayCommand] private void ShowLibrary() => NavigateTo(Library);
    [RelayCommand] private void ShowPlayer() => NavigateTo(Player);
    [RelayCommand] private void ShowShare() => NavigateTo(Share);
    [RelayCommand] private void ShowAbout() => NavigateTo(About);

    public void OpenTimingEditor(TimingEditorViewModel editor)
        => NavigateTo(editor, pushBack: true);

    public void CloseTimingEditor()
    {
        // Does nothing unless the editor is on screen, so a stray call cannot pop some other view.
        if (CurrentView is TimingEditorViewModel) GoBack();
    }

    // ---------- Save helpers ----------
    public async Task<bool> ConfirmDiscardChangesAsync()
    {
        if (!Session.IsDirty) return true;
        var choice = await Dialogs.ShowAsync("Unsaved changes",
            $"\"{Session.Book.Title}\" has unsaved changes.",
            ("Save", "save"), ("Discard", "discard"), ("Cancel", "cancel"));
        if (choice == "cancel") return false;
        // Media is embedded only if the book already has a path and its last save embedded; the
        // save result decides whether the caller may proceed.
        if (choice == "save") return await Library.SaveAsync(embedMedia: !string.IsNullOrEmpty(Session.BookPath) && Library.LastSaveEmbedded, forcePicker: false);
        // Discard, or any answer other than cancel or save, lets the caller proceed without
        // saving.
        return true;
    }

    public async Task ReceivedBookAsync(string receivedPath, string title, string senderName)
    {
        // The name comes from the title, or from the received file name without its extension when
        // the title is blank, e.g. "My Book.pmbook".
        var suggested = $"{BookPackage.Sanitize(string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(receivedPath) : title)}.pmbook";
        var target = await FileImporter.PickSaveAsync($"Book received from {senderName} – choose where to save it",
            suggested, FileImporter.BookType);
        string openPath = receivedPath;
        if (target != null)
        {
            var local = target.TryGetLocalPath();
            try
            {
                // With a local path the file is moved and opened from there; otherwise its bytes
                // are copied through the picker's stream and the received copy is still the one
                // opened.
                if (!string.IsNullOrEmpty(local))
                {
                    BookPackage.MoveFile(receivedPath, local);
                    AppServices.Settings.RememberSaveFolder(local);
                    openPath = local;
                }
                else
                {
                    await using var output = await target.OpenWriteAsync();
                    await using var input = File.OpenRead(receivedPath);
                    await input.CopyToAsync(output);
                }
            }
            catch (Exception ex)
            {
                await Dialogs.MessageAsync("Could not save there", $"{ex.Message}\n\nThe received copy is kept at\n{receivedPath}");
                openPath = receivedPath;
            }
        }
        else
        {
            var openNow = await Dialogs.ConfirmAsync("Book received",
                $"\"{title}\" from {senderName} is kept in the app's folder:\n{receivedPath}\n\nOpen it now? (Save as… lets you move it to another folder later.)",
                "Open", "Later");
            // Declining leaves the file in the app's folder unopened.
            if (!openNow) return;
        }
        await OpenReceivedBookAsync(openPath);
        // Reports the full path only if the session really holds that book, so a cancelled discard
        // prompt or a failed load shows nothing here.
        if (string.Equals(Session.BookPath, openPath, StringComparison.OrdinalIgnoreCase))
            SetStatus($"Opened {openPath}");
    }

    public async Task OpenReceivedBookAsync(string path)
    {
        // Cancelling the unsaved-changes prompt aborts before anything is loaded.
        if (!await ConfirmDiscardChangesAsync()) return;
        try
        {
            await Library.LoadBookFromPathAsync(path);
            NavigateTo(Library);
            SetStatus($"Opened {Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            await Dialogs.MessageAsync("Could not open book", ex.Message);
        }
    }

    public string BookFileNameSuggestion() => $"{BookPackage.Sanitize(Session.Book.Title)}.pmbook";
}
