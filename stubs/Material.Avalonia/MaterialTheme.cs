// Stand-in for the Material.Avalonia package (assembly Material.Styles): the MaterialTheme styles that give
// the controls their look through Avalonia.Themes.Fluent and provide the Material brushes the views use.
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Material.Styles.Themes.Base;

namespace Material.Styles.Themes;

/// <summary>The application's theme: Fluent controls, the Material brushes and a light or dark base.</summary>
public class MaterialTheme : Avalonia.Styling.Styles
{
    private readonly FluentTheme _Fluent = new FluentTheme();
    private BaseThemeMode _BaseTheme = BaseThemeMode.Light;
    private Color _PrimaryColor;
    private Color _SecondaryColor;

    public MaterialTheme()
    {
        Add(_Fluent);
        UpdateBrushes();
    }

    /// <summary>Light or dark: picks the body (text) brush and the shade of the primary brush.</summary>
    public BaseThemeMode BaseTheme
    {
        get => _BaseTheme;
        set { _BaseTheme = value; UpdateBrushes(); }
    }

    /// <summary>The colour of MaterialPrimaryMidBrush.</summary>
    public Color PrimaryColor
    {
        get => _PrimaryColor;
        set { _PrimaryColor = value; UpdateBrushes(); }
    }

    /// <summary>The accent colour of the controls (check boxes, radio buttons, sliders...).</summary>
    public Color SecondaryColor
    {
        get => _SecondaryColor;
        set
        {
            _SecondaryColor = value;
            _Fluent.Palettes[ThemeVariant.Light] = new ColorPaletteResources { Accent = value };
            _Fluent.Palettes[ThemeVariant.Dark] = new ColorPaletteResources { Accent = value };
        }
    }

    // Replaces the brushes, so that every DynamicResource user picks up the new ones at once.
    private void UpdateBrushes()
    {
        var dark = _BaseTheme == BaseThemeMode.Dark;
        var primary = dark
            ? Color.FromArgb(_PrimaryColor.A, (byte)(_PrimaryColor.R / 2), (byte)(_PrimaryColor.G / 2), (byte)(_PrimaryColor.B / 2))
            : _PrimaryColor;

        Resources["MaterialPrimaryMidBrush"] = new SolidColorBrush(primary);
        Resources["MaterialBodyBrush"] = new SolidColorBrush(dark ? Colors.White : Color.FromArgb(0xDD, 0, 0, 0));
    }
}
