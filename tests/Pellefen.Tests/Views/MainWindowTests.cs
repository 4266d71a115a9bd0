/*
 * Drives the main window headlessly over a demo dome with simulated clicks, and checks both what
 * the window shows and what the dome does. The constructor makes the demo dome the only entry in
 * GlobalDevices.Domes before the view model is built, and Dispose closes the windows and empties
 * the list again. Controls are found by name or by content equal to a localized string, and are
 * clicked through mouse events at their centre. Results are awaited with WaitFor, which keeps
 * running dispatcher jobs while the dome changes in the background.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pellefen.ViewModels;
using Pellefen.Views;
using Xunit;

namespace Pellefen.Tests.Views;

/// <summary>
/// The main window over a demo dome, opened as Program.OpenMainWindow does, driven by clicks.
/// </summary>
public class MainWindowTests : IDisposable
{
    private readonly Core.DemoDome _Dome = new();
    private readonly MainWindow _Window;

    public MainWindowTests()
    {
        // Cleared first so that only this test's dome is listed when MainViewModel is built.
        GlobalDevices.Domes.Clear();
        GlobalDevices.Domes.Add(_Dome);
        _Window = new MainWindow { DataContext = new MainViewModel() };
        _Window.Show();
        // Runs queued UI work so the window is laid out and bound before a test looks for
        // controls.
        Dispatcher.UIThread.RunJobs();
    }

    public void Dispose()
    {
        GlobalWindows.SettingsWindow?.Close();
        _Window.Close();
        _Dome.Dispose();
        GlobalDevices.Domes.Clear();
    }

    [AvaloniaTheory]
    [InlineData(183)]
    [InlineData(183.07)] // the angle before it rounds to 183.1, past the target
    [InlineData(179.4)] // below 180, where going to the angle it is at once turned it a whole revolution
    public void ShowsTheDomeAngle_AndGoToMovesIt(double target)
    {
        WaitFor(() => AngleText == Degrees(180));

        GotoBox.Text = target.ToString();
        Click(_Window, ButtonOf(_Window, "Dome_Goto"));

        // Waits until both the text and the dome's own angle reach the target exactly.
        WaitFor(() => AngleText == Degrees(target) && _Dome.DroData.Angle == target);

        // A second Go To at the angle already reached must leave the dome where it is half a
        // second later.
        Click(_Window, ButtonOf(_Window, "Dome_Goto"));
        Thread.Sleep(500);
        Assert.Equal(target, _Dome.DroData.Angle);
    }

    [AvaloniaFact]
    public void SiderealRate_TurnsTheDomeAndShowsItsDirection()
    {
        WaitFor(() => AngleText == Degrees(180));

        Find<TextBox>(_Window, t => t.Name == "SiderealBox").Text = "1000";
        Click(_Window, ButtonOf(_Window, "Dome_SetSidereal"));

        WaitFor(() => _Dome.DroData.Angle > 180.1 && Shown(_Window, "Direction_Clockwise"));
    }

    [AvaloniaFact]
    public void GoToAngleThatIsNotANumber_IsRefusedWithTheNotANumberText_AndDoesNotMove()
    {
        WaitFor(() => AngleText == Degrees(180));

        GotoBox.Text = "north";
        // Runs the binding so the text's validation error is raised.
        Dispatcher.UIThread.RunJobs();

        string message = DynamicResource.GetString("NotANumber");
        // Makes sure the resource lookup returned text other than the key itself.
        Assert.NotEqual("NotANumber", message);
        // An error may be an exception or another object, so each one is compared by its message
        // or by its string form.
        Assert.Contains(message, DataValidationErrors.GetErrors(GotoBox)!.Select(e => e is Exception ex ? ex.Message : e?.ToString()));

        Click(_Window, ButtonOf(_Window, "Dome_Goto"));
        Thread.Sleep(300);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(Degrees(180), AngleText);
    }

    [AvaloniaFact]
    public void PressAndHoldLeft_RotatesUntilReleased()
    {
        WaitFor(() => AngleText == Degrees(180));
        Button left = Find<Button>(_Window, b => b.Name == "ButtonLeft");
        Point p = Centre(_Window, left);

        // Only the press is sent here; the dome must keep turning while the button is held.
        _Window.MouseDown(p, MouseButton.Left);
        WaitFor(() => _Dome.DroData.Angle < 179.5 && Shown(_Window, "Direction_CounterClockwise"));
        _Window.MouseUp(p, MouseButton.Left);
        // After the release the test waits for Idle, then checks that the angle drifts no more
        // than 0.05° over 500 ms.
        WaitFor(() => _Dome.DroData.Direction == Core.Direction.Idle);

        double stopped = _Dome.DroData.Angle;
        Thread.Sleep(500);
        Assert.InRange(_Dome.DroData.Angle, stopped - 0.05, stopped + 0.05);
    }

    [AvaloniaFact]
    public void Open_StartsTheShutter_AndSwapsWhichOfOpenAndCloseIsEnabled()
    {
        Button open = ButtonOf(_Window, "Shutter_Open");
        Button close = ButtonOf(_Window, "Shutter_Close");
        // Before any click, Open is enabled and Close is not.
        WaitFor(() => open.IsEffectivelyVisible && open.IsEnabled && !close.IsEnabled);

        Click(_Window, open);

        WaitFor(() => Shown(_Window, "ShutterState_Opening"));
        Assert.False(open.IsEnabled);
        Assert.True(close.IsEnabled);
    }

    [AvaloniaFact]
    public void SettingsApply_WritesAChangedParkAngleToTheDome()
    {
        Window settings = OpenSettings();

        // Home angle, park angle, shutter timeout: the park angle is the second box.
        settings.GetVisualDescendants().OfType<TextBox>().ElementAt(1).Text = "45";
        Click(settings, ButtonOf(settings, "Settings_Apply"));

        // Checked right after the click, so Apply writes the park angle to the dome without
        // waiting; the main window's 45.0° text is then awaited.
        Assert.Equal(45, _Dome.ParkAngle);
        WaitFor(() => Find<TextBlock>(_Window, t => t.Text == Degrees(45)) != null);
    }

    [AvaloniaFact]
    public void BindConnectionChoice_StaysShownAndIsApplied()
    {
        Window settings = OpenSettings();
        RadioButton enabled = Find<RadioButton>(settings, r => r.GroupName == "ShutterBind" && Equals(r.Content, DynamicResource.GetString("Enabled")));

        Click(settings, enabled);
        Assert.True(enabled.IsChecked);
        // The choice shows in the view model before Apply, and the dome's flag is checked after
        // it.
        Assert.True(((DomeSettingsViewModel)enabled.DataContext!).BluetoothBond);
        Click(settings, ButtonOf(settings, "Settings_Apply"));

        Assert.True(_Dome.BluetoothBond);
    }

    [AvaloniaFact]
    public void ChoosingDarkInSettings_SwitchesTheApplicationTheme()
    {
        Window settings = OpenSettings();
        try
        {
            Click(settings, Find<RadioButton>(settings, r => Equals(r.Content, DynamicResource.GetString("Settings_Dark"))));
            // The theme changes on the click itself, with no Apply, and is stored as the Theme
            // preference.
            Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
            Assert.Equal(PellefenTheme.Dark, GlobalPreferences.Get<PellefenTheme>("Theme"));

            Click(settings, Find<RadioButton>(settings, r => Equals(r.Content, DynamicResource.GetString("Settings_Light"))));
            Assert.Equal(ThemeVariant.Light, Application.Current!.ActualThemeVariant);
        }
        finally
        {
            // Resets the stored preference to Light even when an assertion fails.
            GlobalPreferences.Set("Theme", PellefenTheme.Light);
        }
    }

    #region Helpers

    private TextBox GotoBox => Find<TextBox>(_Window, t => t.Name == "GotoAngleBox");

    private string AngleText => Find<TextBlock>(_Window, t => t.Name == "AngleText").Text;

    /// <summary>
    /// One decimal and a degree sign: 183.07 gives 183.1°, and 179.4 gives 179.4°.
    /// </summary>
    private static string Degrees(double angle) => $"{angle:0.0}°";

    private Window OpenSettings()
    {
        Click(_Window, ButtonOf(_Window, "Dome_Settings"));
        Window settings = GlobalWindows.SettingsWindow;
        Assert.True(settings.IsVisible);
        Dispatcher.UIThread.RunJobs();
        return settings;
    }

    /// <summary>
    /// Returns the first match in the window's visual tree, or null when nothing matches.
    /// </summary>
    private static T Find<T>(Window window, Func<T, bool> match) where T : Control =>
        window.GetVisualDescendants().OfType<T>().FirstOrDefault(match);

    private static Button ButtonOf(Window window, string key) =>
        Find<Button>(window, b => Equals(b.Content, DynamicResource.GetString(key)));

    /// <summary>
    /// A text counts as shown only when it and all its ancestors are visible.
    /// </summary>
    private static bool Shown(Window window, string key) =>
        Find<TextBlock>(window, t => t.IsEffectivelyVisible && t.Text == DynamicResource.GetString(key)) != null;

    /// <summary>
    /// Returns the centre of the control in window coordinates, where the simulated mouse events
    /// are aimed.
    /// </summary>
    private static Point Centre(Window window, Control control) =>
        control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;

    private static void Click(Window window, Control control)
    {
        // Brings the control into view and runs layout before the point is taken, so the press
        // lands on the control.
        control.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        Point p = Centre(window, control);
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 20 ms for up to 10 seconds, running UI jobs between checks; the final Assert
        // turns a timeout into a test failure.
        DateTime end = DateTime.Now.AddSeconds(10);
        while (!condition() && DateTime.Now < end)
        {
            Thread.Sleep(20);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(condition());
    }

    #endregion
}
