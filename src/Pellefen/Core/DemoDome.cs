/*
 * Simulates a dome controller in memory, so the rest of the program can run against IDome without
 * hardware. A 10 ms timer moves the azimuth according to the internal state that the command
 * methods set. A 1 s timer walks the shutter between closed and open over 45 steps. A 200 ms timer
 * packs the current fields into a DroData snapshot and raises NewDroData. Command methods set a
 * target or mode and call CalculateDirection, whose result the motion tick then follows; settings
 * are plain fields that raise SettingChanged when assigned.
 */
using System;
using System.Timers;

namespace Pellefen.Core;

public class DemoDome : IDome, IDisposable
{
    /// <summary>
    /// Last snapshot built by CreateAndSendDroData; null until the first 200 ms tick.
    /// </summary>
    private DroData _DroData;

    /// <summary>
    /// Current azimuth in degrees, kept in [0, 360) by WrapAngle and Add2Angle; starts at 180.
    /// </summary>
    private double _Angle = 180;
    private double _HomeAngle = 0;
    private double _ParkAngle = 0;
    /// <summary>
    /// Speed factor for Sidereal mode; its sign picks the direction and zero means no motion.
    /// </summary>
    private double _Sidereal = 0;
    private double _TargetAngle = 0;

    /// <summary>
    /// _Status is the state reported in DroData, while _InternalStatus drives the motion tick. The
    /// reported one is only changed to Idle by ChangeInternalState and to Homing by FindHome.
    /// </summary>
    private DomeState _Status = DomeState.Idle;
    private DomeState _InternalStatus = DomeState.Idle;

    private ShutterState _ShutterStatus = ShutterState.Closed;

    /// <summary>
    /// Full shutter travel in shutter-timer ticks of one second, so opening or closing from end to
    /// end takes 45 ticks.
    /// </summary>
    private const int ShutterTimeSeconds = 45;

    private readonly ushort _ShutterPercent = 1000;
    private readonly double _ShutterVoltage = 14.4;
    private readonly double _ShutterCurrent = -0.0025;

    /// <summary>
    /// Degrees moved per 10 ms motion tick, set in the constructor.
    /// </summary>
    private readonly double _MaxSpeedPerTick;

    private Direction _Direction = Direction.Idle;

    private double _EncRev = 25000;
    private double _EncBlade = 50;
    private double _EncWheel = 40;
    private byte _ShutterTimeout = 10;
    private bool _BluetoothBond = false;

    private bool _RelayAutoOpen = false;
    private bool _RelayPolarity = false;
    private bool _RelayWhenMoving = false;
    private byte _RelayDelay = 0;

    private readonly bool _ShutterCharging = false;
    private readonly double _ShutterTemperature = 10;
    private readonly int _ShutterAccCharge = 0;

    private readonly RelayState _RelayState = RelayState.Inactive;
    private readonly bool _CanClearRelay = false;

    private readonly bool _Connected = true;

    private readonly System.Timers.Timer _Timer;
    private readonly System.Timers.Timer _ShutterTimer;
    private readonly System.Timers.Timer _DroEventTimer;

    public event EventHandler<PrivoNex.USB.Ports.ConnectionStateChangedEventArgs> ConnectionStateChanged;
    public event EventHandler<DroDataEventArgs> NewDroData;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public DemoDome()
    {
        // Motion tick. Its Interval also feeds the speed and sidereal step arithmetic, so changing
        // it changes how far each tick moves.
        _Timer = new System.Timers.Timer
        {
            Interval = 10
        };

        _Timer.Elapsed += Timer_Elapsed;

        // Created stopped; ShutterOpen and ShutterClose start it, and ShutterTimer_Elapsed stops
        // it once the shutter is at an end.
        _ShutterTimer = new System.Timers.Timer
        {
            Interval = 1000
        };
        _ShutterTimer.Elapsed += ShutterTimer_Elapsed;

        _DroEventTimer = new System.Timers.Timer
        {
            Interval = 200
        };
        _DroEventTimer.Elapsed += (s, e) => CreateAndSendDroData();

        // Must follow the _Timer creation since it reads the interval: 3 * 10 / 1000 = 0.03
        // degrees per tick, or 3 degrees per second at the nominal rate.
        _MaxSpeedPerTick = 3 * _Timer.Interval / 1000;

        // Only the motion and report timers run from construction; the shutter timer waits for
        // Open or Close.
        _Timer.Start();
        _DroEventTimer.Start();
    }

    public DroData DroData => _DroData;

    public double Version => 1.04;
    public string Serial => "DEMO";
    public string UID => "DEMO";
    public string HWRev => "#";

    public double HomeAngle
    {
        get => _HomeAngle;
        set { _HomeAngle = value; OnSettingChanged(); }
    }

    public double ParkAngle
    {
        get => _ParkAngle;
        set { _ParkAngle = value; OnSettingChanged(); }
    }

    public double EncRev
    {
        get => _EncRev;
        set { _EncRev = value; OnSettingChanged(); }
    }

    public double EncBlade
    {
        get => _EncBlade;
        set { _EncBlade = value; OnSettingChanged(); }
    }

    public double EncWheel
    {
        get => _EncWheel;
        set { _EncWheel = value; OnSettingChanged(); }
    }

    public byte ShutterTimeout
    {
        get => _ShutterTimeout;
        set { _ShutterTimeout = value; OnSettingChanged(); }
    }
    public bool BluetoothBond
    {
        get => _BluetoothBond;
        set { _BluetoothBond = value; OnSettingChanged(); }
    }

    public bool RelayAutoOpen
    {
        get => _RelayAutoOpen;
        set { _RelayAutoOpen = value; OnSettingChanged(); }
    }
    public bool RelayPolarity
    {
        get => _RelayPolarity;
        set { _RelayPolarity = value; OnSettingChanged(); }
    }
    public bool RelayWhenMoving
    {
        get => _RelayWhenMoving;
        set { _RelayWhenMoving = value; OnSettingChanged(); }
    }
    public byte RelayDelay
    {
        get => _RelayDelay;
        set { _RelayDelay = value; OnSettingChanged(); }
    }

    public ushort ShutterPercent => _ShutterPercent;
    public double ShutterVoltage => _ShutterVoltage;
    public double ShutterCurrent => _ShutterCurrent;
    public bool ShutterCharging => _ShutterCharging;
    public double ShutterTemperature => _ShutterTemperature;
    public int ShutterAccCharge => _ShutterAccCharge;

    public RelayState RelayState => _RelayState;
    public bool CanClearRelay => _CanClearRelay;

    public bool Connected => _Connected;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so assigning HomeAngle raises
    /// SettingChanged with "HomeAngle".
    /// </summary>
    private void OnSettingChanged([System.Runtime.CompilerServices.CallerMemberName] string caller = null)
    {
        if (caller is not null)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(caller));
        }
    }

    private void SetShutterStatus(ShutterState state)
    {
        _ShutterStatus = state;
    }

    private void ShutterOpen()
    {
        SetShutterStatus(ShutterState.Opening);
        _ShutterTimer.Start();
    }

    private void ShutterClose()
    {
        SetShutterStatus(ShutterState.Closing);
        _ShutterTimer.Start();
    }

    /// <summary>
    /// A stop partway (count between 1 and 44) leaves the state Unknown, while a stop at either end
    /// keeps Open or Closed. _ShutterCount is kept, so a later Open or Close resumes from that
    /// point.
    /// </summary>
    private void ShutterStop()
    {
        _ShutterTimer.Stop();
        if (_ShutterCount != 0 && _ShutterCount < ShutterTimeSeconds)
        {
            SetShutterStatus(ShutterState.Unknown);
        }
    }

    /// <summary>
    /// Shutter position in ticks, from 0 (closed) to 45 (open), shared by ShutterStop and the
    /// shutter tick. Example: opening stopped at 20, then closing takes 20 ticks.
    /// </summary>
    private int _ShutterCount = 0;
    /// <summary>
    /// One step of shutter travel per second. Opening counts up and Closing counts down; each
    /// clamps at its end and switches to Open or Closed, and the next tick sees the end state and
    /// stops the timer. Calling Open when already open sets Opening with the count at 45, so one
    /// tick later it is Open again.
    /// </summary>
    private void ShutterTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        switch (_ShutterStatus)
        {
            case ShutterState.Open:
                _ShutterTimer.Stop();
                break;
            case ShutterState.Opening:
                _ShutterCount++;
                if (_ShutterCount >= ShutterTimeSeconds)
                {
                    _ShutterCount = ShutterTimeSeconds;
                    SetShutterStatus(ShutterState.Open);
                }
                break;
            case ShutterState.Closed:
                _ShutterTimer.Stop();
                break;
            case ShutterState.Closing:
                _ShutterCount--;
                if (_ShutterCount <= 0)
                {
                    _ShutterCount = 0;
                    SetShutterStatus(ShutterState.Closed);
                }
                break;
            default:
                _ShutterTimer.Stop();
                break;
        }
    }

    /// <summary>
    /// Builds a fresh snapshot from the current fields each time, with encoder count 0 and
    /// DomeError.None. DroData divides ShutterPercent by 1000, so the fixed 1000 is reported as
    /// 1.0.
    /// </summary>
    private void CreateAndSendDroData()
    {
        _DroData = new DroData(_Angle, _Status, _Sidereal, _TargetAngle, _Direction,
                            _ShutterStatus, ShutterPercent, ShutterVoltage, ShutterCurrent,
                            0, ShutterTemperature, ShutterAccCharge, RelayState, DomeError.None);
        NewDroData?.Invoke(this, new DroDataEventArgs(_DroData));
    }

    /// <summary>
    /// Switching to Idle also resets the reported _Status, which ends a Homing report once a
    /// FindHome goto finishes or is stopped. The direction is recomputed for every new state.
    /// </summary>
    private void ChangeInternalState(DomeState state)
    {
        _InternalStatus = state;
        if (state == DomeState.Idle)
        {
            _Status = state;
        }
        CalculateDirection();
    }

    /// <summary>
    /// Brings a finite angle into [0, 360) by whole turns: -30 becomes 330, and 725 becomes 5.
    /// </summary>
    private static double WrapAngle(double value)
    {
        double a = value;

        while (a < 0)
        {
            a += 360;
        }

        while (a >= 360)
        {
            a -= 360;
        }

        return a;
    }

    /// <summary>
    /// Turns the internal state into a Direction. For Goto it splits the circle into the half-turn
    /// clockwise of _Angle and the half counterclockwise of it, then picks the side holding
    /// _TargetAngle, so a goto takes the shorter way.
    /// </summary>
    private void CalculateDirection()
    {
        switch (_InternalStatus)
        {
            case DomeState.Goto:
                var ccw1 = WrapAngle(_Angle);
                // cw1 is the point half a turn away. dir1cw is true when that half-turn passes
                // 360, which happens when _Angle is 180 or more.
                var cw2 = _Angle + 180;
                var cw1 = WrapAngle(cw2);

                var dir1cw = cw2 != cw1;

                var dir = Direction.Idle;

                bool IsInClockwiseHalf(double angle)
                {
                    return angle >= ccw1 && angle <= 360 || angle >= 0 && angle <= cw1;
                }

                // Example with _Angle 270: ccw1 is 270 and cw1 is 90, so targets in [270, 360] or
                // [0, 90] go clockwise and those strictly between 90 and 270 go counterclockwise.
                if (dir1cw)
                {
                    if (IsInClockwiseHalf(_TargetAngle))
                    {
                        dir = Direction.Clockwise;
                    }
                }
                else
                {
                    // Example with _Angle 90: ccw1 is 90 and cw1 is 270, so targets in [90, 270]
                    // go clockwise. The counterclockwise test below also matches 90 and 270, and
                    // because it runs second, those two go counterclockwise.
                    if (_TargetAngle >= ccw1 && _TargetAngle <= cw1)
                    {
                        dir = Direction.Clockwise;
                    }
                }

                bool IsInCounterClockwiseHalf(double angle)
                {
                    return angle >= cw1 && angle <= 360 || angle >= 0 && angle <= ccw1;
                }
                if (!dir1cw)
                {
                    if (IsInCounterClockwiseHalf(_TargetAngle))
                    {
                        dir = Direction.CounterClockwise;
                    }
                }
                else
                {
                    if (_TargetAngle < ccw1 && _TargetAngle > cw1)
                    {
                        dir = Direction.CounterClockwise;
                    }
                }
                _Direction = dir;
                break;
            // Direction follows the sign of the speed; a speed of zero gives Idle although the
            // state stays Sidereal.
            case DomeState.Sidereal:
                if (_Sidereal > 0)
                {
                    _Direction = Direction.Clockwise;
                }
                else
                {
                    if (_Sidereal < 0)
                    {
                        _Direction = Direction.CounterClockwise;
                    }
                    else
                    {
                        _Direction = Direction.Idle;
                    }
                }
                break;
            case DomeState.Force_Left:
                _Direction = Direction.CounterClockwise;
                break;
            case DomeState.Force_Right:
                _Direction = Direction.Clockwise;
                break;
            default:
                _Direction = Direction.Idle;
                break;
        }
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so negatives need +360: 0.01 - 0.03 gives -0.02, which
    /// becomes 359.98.
    /// </summary>
    private void Add2Angle(double value)
    {
        double a = _Angle + value;
        a %= 360;
        if (a < 0)
        {
            a += 360;
        }
        _Angle = a;
    }

    /// <summary>
    /// Motion tick, every 10 ms. Goto moves 0.03 degrees toward the target, snaps exactly onto it
    /// when the step reaches or crosses it, then goes Idle. Sidereal, Force_Left and Force_Right
    /// just add their step, and any other state leaves the angle alone.
    /// </summary>
    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        switch (_InternalStatus)
        {
            case DomeState.Goto:

                double angle;

                if (_Direction == Direction.Clockwise)
                {
                    // The clockwise step stays unwrapped until after the arrival test. Example:
                    // _Angle 10 and target 10.02 give angle 10.03 and chk 0.01, so the crossing is
                    // found, the angle is set to 10.02 and the state becomes Idle.
                    angle = _Angle + _MaxSpeedPerTick;

                    var chk = angle - _TargetAngle;

                    bool gone = !(chk > 180);

                    if (gone)
                    {
                        if (angle >= _TargetAngle && _Angle <= _TargetAngle)
                        {
                            angle = _TargetAngle;
                            ChangeInternalState(DomeState.Idle);
                        }
                    }

                    angle = WrapAngle(angle);
                    _Angle = angle;
                }
                else if (_Direction == Direction.CounterClockwise)
                {
                    angle = _Angle - _MaxSpeedPerTick;
                    angle = WrapAngle(angle);

                    // When the target lies within one step above 0, the step may wrap to just
                    // under 360. Example with target 0.01: the threshold is WrapAngle(-0.02) =
                    // 359.98, and from _Angle 0.02 the step gives 359.99, which is at least
                    // 359.98, so it snaps to 0.01.
                    if (_TargetAngle - _MaxSpeedPerTick < 0)
                    {
                        if (angle <= _TargetAngle || angle >= WrapAngle(_TargetAngle - _MaxSpeedPerTick))
                        {
                            angle = _TargetAngle;
                            ChangeInternalState(DomeState.Idle);
                        }
                    }
                    else
                    {
                        if (angle <= _TargetAngle && _Angle >= _TargetAngle)
                        {
                            angle = _TargetAngle;
                            ChangeInternalState(DomeState.Idle);
                        }
                    }
                    _Angle = angle;
                }
                break;

            case DomeState.Sidereal:
                // Each tick adds 360 * _Sidereal * 10 / 86164100 degrees, so at _Sidereal 1 a full
                // turn takes 86164100 ms of ticks. A negative speed turns the other way through
                // Add2Angle.
                Add2Angle(360 * _Sidereal * _Timer.Interval / 86164100);

                break;
            case DomeState.Force_Left:
                Add2Angle(-_MaxSpeedPerTick);
                break;
            case DomeState.Force_Right:
                Add2Angle(_MaxSpeedPerTick);
                break;
        }
    }

    public void ClearRelay()
    {
        //NA
    }

    /// <summary>
    /// Sets the target before CalculateDirection so the direction is chosen against the new target.
    /// Unlike ChangeInternalState, it leaves _Status alone.
    /// </summary>
    public void GoToAngle(double angle)
    {
        _InternalStatus = DomeState.Goto;
        _TargetAngle = WrapAngle(angle);
        CalculateDirection();
    }

    /// <summary>
    /// Only the speed and mode change here; a speed of 0 holds the dome still in Sidereal mode.
    /// </summary>
    public void RotateAtSpeed(double siderial)
    {
        _Sidereal = siderial;
        _InternalStatus = DomeState.Sidereal;
        CalculateDirection();
    }

    public void RotateLeft()
    {
        ChangeInternalState(DomeState.Force_Left);
    }

    public void RotateRight()
    {
        ChangeInternalState(DomeState.Force_Right);
    }

    public void RotateStop()
    {
        ChangeInternalState(DomeState.Idle);
    }

    /// <summary>
    /// Reports Homing, then runs a goto to the stored home angle; the report returns to Idle when
    /// the goto ends.
    /// </summary>
    public void FindHome()
    {
        _Status = DomeState.Homing;
        GoToAngle(_HomeAngle);
    }

    public void Park()
    {
        GoToAngle(_ParkAngle);
    }

    /// <summary>
    /// Halts rotation and shutter together; the shutter becomes Unknown if it was between ends.
    /// </summary>
    public void Stop()
    {
        RotateStop();
        ShutterStop();
    }

    public void Open()
    {
        ShutterOpen();
    }

    public void Close()
    {
        ShutterClose();
    }

    public void Calibrate()
    {
        //NA
    }

    public void RestoreToInstall()
    {
        //NA
    }

    #region IDisposable Support
    private bool disposedValue;

    /// <summary>
    /// Stops each timer before disposing it; the flag makes repeated Dispose calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                _Timer.Stop();
                _Timer.Dispose();
                _ShutterTimer.Stop();
                _ShutterTimer.Dispose();
                _DroEventTimer.Stop();
                _DroEventTimer.Dispose();
            }

            disposedValue = true;
        }
    }

    // This code added to correctly implement the disposable pattern.
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion IDisposable Support
}
