/*
 * Turns key presses and releases in the window into button press and release injections on the
 * view model's Dome, and tells the view model when the window closes. Both key handlers share a
 * press-state array and a one-slot semaphore. That way, injections run one at a time, in key
 * order, on background tasks, and each button is pressed and released only once per hold.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Pellefen.Core.Direct;
using Pellefen.ViewModels;
using Serilog;

namespace Pellefen;

public partial class DisplayWindow : Window
{
    /// <summary>
    /// One flag per ButtonId, indexed by (byte)id, so ButtonId values must run from 0 up to one
    /// below the member count.
    /// </summary>
    private bool[] _ButtonState;

    /// <summary>
    /// Shared by both handlers. It is taken on the UI thread and released by the background task,
    /// so a task must finish before the next key's task starts.
    /// </summary>
    private readonly SemaphoreSlim _Semaphore;

    public DisplayWindow()
    {
        InitializeComponent();
        _Semaphore = new SemaphoreSlim(1, 1);
        _ButtonState = new bool[Enum.GetValues(typeof(ButtonId)).Length];
    }

    private async void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not DisplayViewModel vm)
        {
            return;
        }

        // Waiting here, in the order the keys came, keeps a quick release from overtaking its press
        await _Semaphore.WaitAsync();
        // The early return for a repeated press still runs finally, so the slot is freed and later
        // keys are not blocked.
        _ = Task.Run(() =>
        {
            try
            {
                ButtonId? id = KeyToId(e.Key);
                if (id != null)
                {
                    // A second KeyDown for a held key is dropped here, so Dome sees one press per
                    // hold.
                    if (_ButtonState[(byte)id])
                    {
                        return;
                    }
                    _ButtonState[(byte)id] = true;
                    Log.Information("Injecting button press {ButtonId}", id.ToString());
                    vm.Dome.InjectButtonPress((ButtonId)id);
                }
            }
            finally
            {
                _Semaphore.Release();
            }
        });
    }

    private async void Window_KeyUp(object? sender, KeyEventArgs e)
    {
        if (DataContext is not DisplayViewModel vm)
        {
            return;
        }

        await _Semaphore.WaitAsync();
        _ = Task.Run(() =>
        {
            try
            {
                ButtonId? id = KeyToId(e.Key);
                if (id != null)
                {
                    // A release with no recorded press injects nothing, which keeps presses and
                    // releases paired.
                    if (!_ButtonState[(byte)id])
                    {
                        return;
                    }
                    _ButtonState[(byte)id] = false;
                    Log.Information("Injecting button release {ButtonId}", id.ToString());
                    vm.Dome.InjectButtonRelease((ButtonId)id);
                }
            }
            finally
            {
                _Semaphore.Release();
            }
        });
    }

    private void Window_Closing(object sender, WindowClosingEventArgs e)
    {
        // Only a DisplayViewModel context is told about the closing; the close itself is not
        // cancelled here.
        DisplayViewModel? vm = DataContext as DisplayViewModel;
        if (vm != null)
        {
            vm.WindowClosing();
        }
    }

    /// <summary>
    /// Keys outside the switch give null and are ignored by both handlers. Only top-row digits map
    /// to numbers. OemPlus and OemMinus both give PlusMinus, so while one is held the other's press
    /// is dropped, and releasing either ends the hold.
    /// </summary>
    private ButtonId? KeyToId(Key key)
    {
        ButtonId? result = null;
        switch (key)
        {
            case Key.Up:
            case Key.FnUpArrow:
                result = ButtonId.Up;
                break;
            case Key.Down:
            case Key.FnDownArrow:
                result = ButtonId.Down;
                break;
            case Key.Left:
            case Key.FnLeftArrow:
                result = ButtonId.Left;
                break;
            case Key.Right:
            case Key.FnRightArrow:
                result = ButtonId.Right;
                break;
            case Key.Enter:
                result = ButtonId.Ok;
                break;
            case Key.M:
                result = ButtonId.Menu;
                break;
            case Key.Back:
            case Key.Delete:
                result = ButtonId.Delete;
                break;
            case Key.S:
                result = ButtonId.Stop;
                break;
            case Key.OemPlus:
            case Key.OemMinus:
                result = ButtonId.PlusMinus;
                break;
            case Key.OemPeriod:
                result = ButtonId.Dot;
                break;
            case Key.D0:
                result = ButtonId.Num_0;
                break;
            case Key.D1:
                result = ButtonId.Num_1;
                break;
            case Key.D2:
                result = ButtonId.Num_2;
                break;
            case Key.D3:
                result = ButtonId.Num_3;
                break;
            case Key.D4:
                result = ButtonId.Num_4;
                break;
            case Key.D5:
                result = ButtonId.Num_5;
                break;
            case Key.D6:
                result = ButtonId.Num_6;
                break;
            case Key.D7:
                result = ButtonId.Num_7;
                break;
            case Key.D8:
                result = ButtonId.Num_8;
                break;
            case Key.D9:
                result = ButtonId.Num_9;
                break;
        }
        return result;
    }
}
