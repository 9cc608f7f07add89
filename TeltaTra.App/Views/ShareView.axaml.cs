/*
 * Avalonia user control whose code-behind only loads its markup-declared layout.
 */
using Avalonia.Controls;

namespace TeltaTra.App.Views;

public partial class ShareView : UserControl
{
    public ShareView()
    {
        // Without this call, the controls declared in the markup never appear.
        InitializeComponent();
    }
}
