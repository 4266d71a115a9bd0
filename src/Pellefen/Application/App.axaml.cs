/*
 * Loads the XAML-defined application, then keeps the Avalonia theme variant and the matching
 * window theme in step with the "Theme" preference. It applies them once after framework
 * initialization and again on each change.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Pellefen;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        // Only the "Theme" key triggers a reapply; other preference changes pass through
        // untouched.
        GlobalPreferences.PreferenceChanged += (s, e) =>
        {
            if (e.Key == "Theme")
            {
                SetApplicationTheme();
            }
        };
    }

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();

        SetApplicationTheme();
    }

    private void SetApplicationTheme()
    {
        // Any value other than Dark falls to the light branch.
        if (GlobalPreferences.Get<PellefenTheme>("Theme") == PellefenTheme.Dark)
        {
            GlobalWindows.UseMaterialUIDarkTheme();

            RequestedThemeVariant = ThemeVariant.Dark;
        }
        else
        {
            GlobalWindows.UseMaterialUILightTheme();
            
            RequestedThemeVariant = ThemeVariant.Light;
        }
    }
}
