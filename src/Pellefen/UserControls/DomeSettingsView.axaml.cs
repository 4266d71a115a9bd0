/*
 * Avalonia user control code-behind whose layout comes from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Pellefen.UserControls;

public partial class DomeSettingsView : UserControl
{
    public DomeSettingsView()
    {
        // Builds the control tree from the markup; must run before the controls are used.
        InitializeComponent();
    }
}
