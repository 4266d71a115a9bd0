// Stand-in for the Material.Icons.Avalonia package: the MaterialIconStyles that App.axaml adds to its styles.
// The program shows no MaterialIcon control, so these styles hold nothing.
namespace Material.Icons.Avalonia;

public class MaterialIconStyles : global::Avalonia.Styling.Styles
{
}
