// Stand-in for the Material.Avalonia package (assembly Material.Styles): the base theme of a MaterialTheme.
namespace Material.Styles.Themes.Base;

/// <summary>The base of a MaterialTheme.</summary>
public enum BaseThemeMode
{
    Light,
    Dark
}
