/*
 * Code-behind of the main window; its constructor loads the controls defined in XAML.
 */
using Avalonia.Controls;

namespace Pellefen.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
