using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TeltaTra.App.Services;

/// <summary>
/// The app's own dialogs, drawn inside the app instead of as native pop-ups, so they look the same
/// on every platform. Queue-based: <see cref="ShowAsync(DialogViewModel)"/> may be awaited, or
/// fire-and-forget. The first queued dialog is exposed as <see cref="Current"/>.
/// </summary>
public sealed class DialogService : ObservableObject
{
    /// <summary>
    /// Head of the queue is the dialog on screen. The rest wait their turn in the order they were
    /// shown.
    /// </summary>
    private readonly ObservableCollection<DialogViewModel> _queue = new();

    public DialogService()
    {
        // Current and HasDialog are derived from the queue, so every add or remove must raise
        // both, or bindings keep showing a finished dialog.
        _queue.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(Current));
            OnPropertyChanged(nameof(HasDialog));
        };
    }

    public DialogViewModel? Current => _queue.FirstOrDefault();
    public bool HasDialog => _queue.Count > 0;

    public Task<string?> ShowAsync(DialogViewModel dialog)
    {
        // The collection and its change notifications belong to the UI thread, so calls from other
        // threads re-enter there.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(() => ShowAsync(dialog));
        _queue.Add(dialog);
        // Removal follows completion with any result. The continuation runs on the thread pool, so
        // the removal is posted back to the UI thread. Removing the head makes the next queued
        // dialog Current.
        dialog.Completion.Task.ContinueWith(_ =>
            Dispatcher.UIThread.Post(() => _queue.Remove(dialog)), TaskScheduler.Default);
        return dialog.Completion.Task;
    }

    /// <summary>Knappar som (text, resultat). Första knappen är accentfärgad.</summary>
    public Task<string?> ShowAsync(string title, string message, params (string Text, string Result)[] buttons)
    {
        var dialog = new DialogViewModel { Title = title, Message = message };
        for (var i = 0; i < buttons.Length; i++)
            dialog.Buttons.Add(new DialogButton { Text = buttons[i].Text, Result = buttons[i].Result, IsAccent = i == 0 });
        return ShowAsync(dialog);
    }

    /// <summary>Meddelande med en "OK"-knapp.</summary>
    public Task MessageAsync(string title, string message) =>
        ShowAsync(title, message, ("OK", "ok"));

    /// <summary>Ja/Nej. Returnerar true vid "Ja".</summary>
    public async Task<bool> ConfirmAsync(string title, string message, string yes = "Yes", string no = "No") =>
        await ShowAsync(title, message, (yes, "yes"), (no, "no")) == "yes";

    /// <summary>Textfråga. Returnerar svaret, eller null om den avbryts.</summary>
    public async Task<string?> PromptAsync(string title, string message, string initial = "", string ok = "OK")
    {
        var dialog = new DialogViewModel { Title = title, Message = message, HasInput = true, InputText = initial };
        dialog.Buttons.Add(new DialogButton { Text = ok, Result = "ok", IsAccent = true });
        dialog.Buttons.Add(new DialogButton { Text = "Cancel", Result = "cancel" });
        // Only the "ok" result yields the text. Cancel or any other result gives null.
        return await ShowAsync(dialog) == "ok" ? dialog.InputText : null;
    }

    /// <summary>Dialog med namn (textfält) och ett heltalsintervall med varsin slider och sifferfält.
    /// Returnerar null om den avbryts. Ingångsvärden klämmer in till min/max.</summary>
    public async Task<RangePromptResult?> PromptRangeAsync(string title, string message,
        string inputLabel, string initial,
        string fromLabel, string toLabel, int from, int to, int min, int max,
        string ok = "OK", string hint = "")
    {
        // Math.Clamp throws when min exceeds max, so max is raised first: min 5, max 3 makes both
        // 5.
        max = Math.Max(min, max);
        var dialog = new DialogViewModel
        {
            Title = title, Message = message,
            HasInput = true, InputLabel = inputLabel, InputText = initial,
            HasRange = true, FromLabel = fromLabel, ToLabel = toLabel,
            RangeMin = min, RangeMax = max,
            RangeFrom = Math.Clamp(from, min, max), RangeTo = Math.Clamp(to, min, max),
            Hint = hint
        };
        dialog.Buttons.Add(new DialogButton { Text = ok, Result = "ok", IsAccent = true });
        dialog.Buttons.Add(new DialogButton { Text = "Cancel", Result = "cancel" });
        if (await ShowAsync(dialog) != "ok") return null;
        // The dialog's range values are clamped again and cast to int, because they may have been
        // edited past the bounds.
        var a = (int)Math.Clamp(dialog.RangeFrom, min, max);
        var b = (int)Math.Clamp(dialog.RangeTo, min, max);
        // A reversed pick, from 8 to 3, comes back as From 3, To 8.
        return new RangePromptResult(dialog.InputText, Math.Min(a, b), Math.Max(a, b));
    }

    public sealed record RangePromptResult(string Text, int From, int To);

    /// <summary>Dialog med progressrad. Returnerar handtaget (implementerar IProgress&lt;double&gt; med
    /// 0..1); stäng med Dispose när arbetet är klart. <see cref="ProgressHandle.IsCancelled"/> blir
    /// sant när dialogen har stängts, t.ex. med Avbryt-knappen.</summary>
    public ProgressHandle Progress(string title, string message, bool cancellable = false)
    {
        var dialog = new DialogViewModel { Title = title, Message = message, ShowProgress = true };
        // Without cancellable there are no buttons, so only Dispose closes the dialog.
        if (cancellable) dialog.Buttons.Add(new DialogButton { Text = "Cancel", Result = "cancel" });
        // Not awaited; the handle watches Completion instead.
        _ = ShowAsync(dialog);
        return new ProgressHandle(dialog);
    }

    public sealed class ProgressHandle : IDisposable, IProgress<double>
    {
        private readonly DialogViewModel _dialog;
        public ProgressHandle(DialogViewModel dialog) => _dialog = dialog;
        public DialogViewModel Dialog => _dialog;
        /// <summary>
        /// Also true after Dispose, since any completion counts.
        /// </summary>
        public bool IsCancelled => _dialog.Completion.Task.IsCompleted;

        /// <summary>
        /// Safe to call from a worker thread. Out-of-range values are clamped: 1.2 shows as 1, -0.5
        /// as 0.
        /// </summary>
        public void Report(double value) =>
            Dispatcher.UIThread.Post(() => _dialog.Progress = Math.Clamp(value, 0, 1));

        public void SetMessage(string message) =>
            Dispatcher.UIThread.Post(() => _dialog.Message = message);

        public void Dispose() => _dialog.Close("");
    }
}
