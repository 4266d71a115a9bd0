/*
 * Avalonia window code-behind whose constructor only loads the paired XAML layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace Pellefen.Views;

public partial class AnotherInstanceRunningWindow : Window
{
    public AnotherInstanceRunningWindow()
    {
        InitializeComponent();
    }
}
