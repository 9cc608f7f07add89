using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TeltaTra.App.ViewModels;

namespace TeltaTra.App.Views;

public partial class PlayerView : UserControl
{
    private PlayerViewModel? Vm => DataContext as PlayerViewModel;

    public PlayerView()
    {
        InitializeComponent();
        Focusable = true;   // so the view can take keyboard focus

        // Slider dragging: tell the view model when the user grabs the thumb and
        // when they let go (with the position reached).
        SeekSlider.AddHandler(PointerPressedEvent, (_, _) => Vm?.BeginSliderDrag(), RoutingStrategies.Tunnel);
        // Tunnel routing lets these handlers see the press and release before the slider's own
        // handling can mark them handled.
        SeekSlider.AddHandler(PointerReleasedEvent, (_, _) => Vm?.EndSliderDrag(SeekSlider.Value), RoutingStrategies.Tunnel);
        // Capture loss ends the drag too, so a release that never arrives cannot leave the view
        // model stuck dragging. A normal drag may therefore call EndSliderDrag twice.
        SeekSlider.AddHandler(PointerCaptureLostEvent, (_, _) => Vm?.EndSliderDrag(SeekSlider.Value), RoutingStrategies.Bubble);

        // Keep the view model's idea of the page area in sync.
        PagesArea.SizeChanged += (_, _) => ReportViewport();
        AttachedToVisualTree += (_, _) =>
        {
            ReportViewport();
            Focus();
        };
        DataContextChanged += (_, _) => ReportViewport();

        // Moving the mouse or tapping over the pages shows the overlay controls.
        PagesHost.AddHandler(PointerMovedEvent, (_, e) =>
        {
            var point = e.GetPosition(PagesHost);
            // Distance is |dx| + |dy| in device-independent units. A move of (2, 1) sums to 3 and
            // is ignored.
            if (Math.Abs(point.X - _lastPointer.X) + Math.Abs(point.Y - _lastPointer.Y) < 4)
            {
                return; // ignore small jitter so an idle hand does not keep it open
            }
            _lastPointer = point;
            Vm?.PokeOverlay();
        }, RoutingStrategies.Tunnel);
        PagesHost.AddHandler(PointerPressedEvent, (_, e) =>
        {
            _lastPointer = e.GetPosition(PagesHost);
            Vm?.PokeOverlay();
            Focus(); // give the view keyboard focus so the next key still reaches us
        }, RoutingStrategies.Tunnel);

        // Re-hook the view model's property changes whenever the data context changes.
        DataContextChanged += (_, _) => HookViewModel();
        HookViewModel();
    }

    /// <summary>
    /// Starts far off-screen so the first real move always passes the jitter threshold.
    /// </summary>
    private Point _lastPointer = new(-1000, -1000);

    private PlayerViewModel? _hooked;

    /// <summary>
    /// Keeps exactly one subscription, and only to the current view model. It runs from the
    /// constructor and on every data context change.
    /// </summary>
    private void HookViewModel()
    {
        if (ReferenceEquals(_hooked, Vm))
        {
            return;
        }
        if (_hooked is not null)
        {
            _hooked.PropertyChanged -= OnViewModelPropertyChanged;
        }
        _hooked = Vm;
        if (_hooked is not null)
        {
            _hooked.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PlayerViewModel.ShowOverlay) or nameof(PlayerViewModel.FillDisplay))
        {
            // Posted so it runs after the bindings have applied the visibility change. Hiding bars
            // can drop focus, and the shortcuts need it back on the view.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                Focus();
                if (Vm is { ShowOverlay: false })
                {
                    // A tooltip that was open when the bar hid can linger on the screen
                    // after it (the bar is visibility-bound, not closed through its
                    // IsOpen flag), which reads as a stray tooltip floating in the page
                    // area. Close whatever is still open.
                    foreach (var control in OverlayBar.GetVisualDescendants().OfType<Control>())
                    {
                        ToolTip.SetIsOpen(control, false);
                    }
                }
            });
        }
    }

    private void ReportViewport()
    {
        // Before the view is attached there is no top level, so the scale falls back to 1.0.
        var scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        Vm?.SetViewport(PagesArea.Bounds.Width, PagesArea.Bounds.Height, scale);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Vm is null || e.Source is TextBox)
        {
            return; // do not steal typing from text fields
        }

        switch (e.Key)
        {
            case Key.Space:
                Vm.PlayPauseCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Left:
                // The nudge is in milliseconds, passed as a string like the buttons'
                // CommandParameter.
                Vm.NudgeCommand.Execute("-5000");
                e.Handled = true;
                break;
            case Key.Right:
                Vm.NudgeCommand.Execute("5000");
                e.Handled = true;
                break;
            case Key.Up:
            case Key.PageUp:
                // "prev" and "next" must match the page buttons' CommandParameter values.
                Vm.TurnPageCommand.Execute("prev");
                e.Handled = true;
                break;
            case Key.Down:
            case Key.PageDown:
                Vm.TurnPageCommand.Execute("next");
                e.Handled = true;
                break;
            case Key.N:
                Vm.NextSongCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.P:
                Vm.PrevSongCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Home:
                Vm.RestartCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.S:
                Vm.StopCommand.Execute(null);
                e.Handled = true;
                break;
        }

        if (e.Handled)
        {
            Vm.PokeOverlay();
        }
    }
}
