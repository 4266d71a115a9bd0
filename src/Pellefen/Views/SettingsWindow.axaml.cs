/*
 * Window code-behind that does nothing beyond loading its paired XAML markup when constructed.
 */
using Avalonia.Controls;

namespace Pellefen;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }
}
