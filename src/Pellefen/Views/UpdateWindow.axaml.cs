/*
 * Avalonia window code-behind whose constructor just loads its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;

namespace Pellefen.Views
{
    public partial class UpdateWindow : Window  
    {
        public UpdateWindow()
        {
            // Builds the controls from markup; without this call the window stays empty.
            InitializeComponent(true);
        }
    }
}
