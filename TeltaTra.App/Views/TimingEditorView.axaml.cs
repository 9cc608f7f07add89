/*
 * Links the timing editor view to its view model. Pointer events on the seek slider start and end
 * a slider drag in the view model, and each drag ends with the slider's current value. The size of
 * the pages area and the screen scaling are sent to the view model when the control is attached
 * and on each resize. Key presses run view model commands.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TeltaTra.App.Views;

public partial class TimingEditorView : UserControl
{
    /// <summary>
    /// Read again on each access, so it is null whenever DataContext is not this view model, and
    /// every handler then does nothing.
    /// </summary>
    private TeltaTra.App.ViewModels.TimingEditorViewModel? Vm
        => DataContext as TeltaTra.App.ViewModels.TimingEditorViewModel;

    public TimingEditorView()
    {
        InitializeComponent();

        // Keyboard shortcuts while editing.
        Focusable = true;

        // Tunnel routing lets this handler see the press on its way down, before the slider's own
        // parts handle it.
        SeekSlider.AddHandler(
            InputElement.PointerPressedEvent,
            (_, _) => Vm?.BeginSliderDrag(),
            RoutingStrategies.Tunnel);
        SeekSlider.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, _) => Vm?.EndSliderDrag(SeekSlider.Value),
            RoutingStrategies.Tunnel);
        // Losing capture also ends the drag, so a drag cut short without a release still finishes.
        SeekSlider.AddHandler(
            InputElement.PointerCaptureLostEvent,
            (_, _) => Vm?.EndSliderDrag(SeekSlider.Value),
            RoutingStrategies.Bubble);

        // Page pixel width follows the viewer, so marker placement and
        // highlight geometry stay right at any window size.
        PagesArea.SizeChanged += (_, _) => ReportViewport();
        AttachedToVisualTree += (_, _) =>
        {
            ReportViewport();
            // Focusable was set above so this call can take focus and shortcuts work without a
            // click first.
            Focus();
        };
    }

    private void ReportViewport()
    {
        // Falls back to a scale of 1 when no top level is found yet.
        double scale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        Vm?.SetViewport(PagesArea.Bounds.Width, PagesArea.Bounds.Height, scale);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Vm is null) return;
        if (e.Source is TextBox) return;       // don't hijack right panel typing

        switch (e.Key)
        {
            case Key.Space:
                Vm.PlayPauseCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Left:
                // The step goes to the command as a string, negative for left and positive for
                // right.
                Vm.NudgeCommand.Execute("-2000");
                e.Handled = true;
                break;
            case Key.Right:
                Vm.NudgeCommand.Execute("2000");
                e.Handled = true;
                break;
            case Key.PageUp:
                Vm.PrevPageCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.PageDown:
                Vm.NextPageCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.N:
                Vm.NextPageNowCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Delete:
                Vm.DeleteMarkerCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }
}
