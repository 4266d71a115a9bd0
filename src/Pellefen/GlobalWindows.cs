/*
 * Keeps one settings window and one display window. Each is reused while open and rebuilt with a
 * fresh view model after it has been closed. The Material base theme is switched between dark and
 * light here.
 */
using Material.Styles.Themes;
using Material.Styles.Themes.Base;
using System;

namespace Pellefen
{
    public static class GlobalWindows
    {
        /// <summary>
        /// Resolved once, when the class is first used, so the Avalonia application must already
        /// exist by then.
        /// </summary>
        private static readonly MaterialTheme MaterialThemeStyles = Avalonia.Application.Current.LocateMaterialTheme<MaterialTheme>();

        public static SettingsWindow SettingsWindow { get; private set; }
        public static DisplayWindow DisplayWindow { get; private set; }

        public static void ShowSettingsWindow()
        {
            try
            {
                // Showing a window that has already been closed throws InvalidOperationException;
                // the catch treats that as a closed window and clears it so a new one is built.
                SettingsWindow?.Show();
            }
            catch (InvalidOperationException)
            {
                SettingsWindow = null;
            }

            if (SettingsWindow == null)
                SettingsWindow = new SettingsWindow()
                {
                    DataContext = new ViewModels.SettingsViewModel()
                };

            SettingsWindow.Show();
            SettingsWindow.Activate();
        }

        public static void ShowDisplayWindow()
        {
            try
            {
                DisplayWindow?.Show();
            }
            catch (InvalidOperationException)
            {
                DisplayWindow = null;
            }
            if (DisplayWindow == null)
                DisplayWindow = new DisplayWindow()
                {
                    DataContext = new ViewModels.DisplayViewModel()
                };

            DisplayWindow.Show();
            DisplayWindow.Activate();
        }

        public static void UseMaterialUIDarkTheme() =>
            MaterialThemeStyles.BaseTheme = BaseThemeMode.Dark;

        public static void UseMaterialUILightTheme() =>
            MaterialThemeStyles.BaseTheme = BaseThemeMode.Light;


    }
}
