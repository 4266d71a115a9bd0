/*
 * Turns the left and right buttons into press-and-hold controls for rotating the dome held by a
 * DomeDisplayViewModel data context. Pressing a button starts rotation in its direction, and
 * releasing either button stops it. If the data context is any other type, nothing happens. A
 * TimeoutException from a dome call is logged and not rethrown.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pellefen.ViewModels;
using Serilog;
using System;

namespace Pellefen.Views
{
    public partial class DomeDisplayView : UserControl
    {
        public DomeDisplayView()
        {
            InitializeComponent();
            // The final true makes the handler run even when the Button has already marked the
            // pointer event handled for its own click logic. Without it, the press and release
            // might never reach these handlers.
            ButtonLeft.AddHandler(InputElement.PointerPressedEvent, LeftButton_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            ButtonRight.AddHandler(InputElement.PointerPressedEvent, RightButton_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            // Both buttons share one release handler, so lifting the pointer from either sends a
            // stop.
            ButtonLeft.AddHandler(InputElement.PointerReleasedEvent, LeftRightButton_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
            ButtonRight.AddHandler(InputElement.PointerReleasedEvent, LeftRightButton_PointerReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        }

        private void LeftButton_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is DomeDisplayViewModel m)
            {
                try
                {
                    m.Dome.RotateLeft();
                }
                catch (TimeoutException ex)
                {
                    // The timeout is logged at information level and swallowed, so it does not
                    // escape the UI event handler.
                    Log.Information(ex.Message);
                }
            }
        }

        private void LeftRightButton_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (DataContext is DomeDisplayViewModel m)
            {
                try
                {
                    // The stop is sent regardless of which direction was started or whether that
                    // start timed out.
                    m.Dome.RotateStop();
                }
                catch (TimeoutException ex)
                {
                    Log.Information(ex.Message);
                }
            }
        }

        private void RightButton_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is DomeDisplayViewModel m)
            {
                try
                {
                    m.Dome.RotateRight();
                }
                catch (TimeoutException ex)
                {
                    Log.Information(ex.Message);
                }
            }
        }
    }
}
