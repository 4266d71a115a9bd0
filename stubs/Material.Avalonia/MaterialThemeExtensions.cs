// Stand-in for the Material.Avalonia package (assembly Material.Styles): finds the application's MaterialTheme.
using Avalonia;

namespace Material.Styles.Themes;

public static class MaterialThemeExtensions
{
    /// <summary>The first <typeparamref name="T"/> in the application's styles.</summary>
    public static T LocateMaterialTheme<T>(this Application application) where T : MaterialTheme
        => application.Styles.OfType<T>().First();
}
