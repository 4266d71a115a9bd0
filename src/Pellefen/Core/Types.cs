using PrivoNex.USB.Ports;
using System;

namespace Pellefen.Core
{
    public enum ShutterState
    {
        Open = 0,
        Closed,     
        Opening,
        Closing,
        Error,
        Unknown,
        NotFitted
    };

    [Flags]
    public enum DomeError
    {
        /// <summary>
        /// These are bit flags that combine. For example, 0x05 means ShutterLimits plus
        /// ShutterLowBattery, and None means no bit is set.
        /// </summary>
        None = 0,
        ShutterLimits = 0x01,
        ShutterBatteryIC = 0x02,
        ShutterLowBattery = 0x04,
    };

    public enum Direction
    {
        Idle = 0,
        Clockwise,
        CounterClockwise
    };

    public enum RelayState
    {
        Inactive = 0,
        Active,
        ActiveCanOpen,
    };

    public enum DomeState
    {
        Idle = 0,
        Goto,       // got to a set angle
        Sidereal,   // rotate dome at sidereal rate
        SiderealFP, // rotate dome at sidereal rate force polarity
        Force_Left,   // Force rotation left
        Force_Right,  // Force rotation right
        /// <summary>
        /// Values 6 and 7 are left unused; Calibrating is pinned at 8, so Homing is 9.
        /// </summary>
        Calibrating = 8,
        Homing,
    };
}
