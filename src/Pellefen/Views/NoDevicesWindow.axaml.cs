/*
 * A window whose content is built from its paired XAML markup during construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia;

namespace Pellefen.Views;

public partial class NoDevicesWindow : Window
{
    public NoDevicesWindow()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// AvaloniaXamlLoader fills this instance from the markup at runtime.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
