/*
 * Drives a physical dome controller over a line-based command connection and exposes it as IDome.
 * The constructor wraps the given connection, reads the firmware version once, then starts a 200
 * ms timer. Each tick sends a status query, parses the reply into DroData and raises NewDroData.
 * Every settings property is live: each get sends a query, and each set sends a command and then
 * raises SettingChanged. Motion and shutter methods each send one fixed command and return without
 * waiting for the dome.
 */
using Serilog;
using System;
using System.Runtime.CompilerServices;
using System.Timers;

namespace Pellefen.Core;

public class Dome : IDome, IDisposable
{
    /// <summary>
    /// Owned by this object: created from the given connection and disposed with it.
    /// </summary>
    private readonly PrivoNex.USB.Ports.DeviceConnection _Connection;

    /// <summary>
    /// Poll timer. Its ticks run on thread-pool threads, so NewDroData is raised there.
    /// </summary>
    private readonly System.Timers.Timer _Timer;

    public event EventHandler<PrivoNex.USB.Ports.ConnectionStateChangedEventArgs> ConnectionStateChanged;
    public event EventHandler<DroDataEventArgs> NewDroData;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    /// <summary>
    /// Firmware version read once at construction; stays 0 when the query gets no answer.
    /// </summary>
    private double _Version;
    private DroData _DroData;

    public Dome(PrivoNex.USB.Ports.IBasicConnection connection)
    {
        _Connection = new(connection);
        _Connection.ConnectionStateChanged += Connection_ConnectionStateChanged;
        // The version is read before the timer starts because each poll tick picks its query form
        // from _Version.
        UpdateVersion();
        _Timer = new System.Timers.Timer(200);
        _Timer.Elapsed += Timer_Elapsed;
        _Timer.Start();
    }

    public DroData DroData => _DroData;

    public double Version => _Version;
    public string Serial => GetSerial();
    public string UID => GetUID();
    public string HWRev => GetHWRev();

    /// <summary>
    /// Each read of this and the other settings properties is a round trip to the device; a missing
    /// answer reads as 0 or false rather than throwing.
    /// </summary>
    public double HomeAngle
    {
        get => GetHomeAngle();
        set
        {
            // SettingChanged is raised after the command whether SendLineSet returned true or
            // false, since the setter drops that result.
            SetHomeAngle(value);
            OnSettingChanged();
        }
    }

    public double ParkAngle
    {
        get => GetParkAngle();
        set
        {
            SetParkAngle(value);
            OnSettingChanged();
        }
    }

    public double EncRev
    {
        get => GetEncRev();
        set
        {
            SetEncRev(value);
            OnSettingChanged();
        }
    }

    public double EncBlade
    {
        get => GetEncBlade();
        set
        {
            SetEncBlade(value);
            OnSettingChanged();
        }
    }

    public double EncWheel
    {
        get => GetEncWheel();
        set 
        {
            SetEncWheel(value);
            OnSettingChanged();
        }    
    }

    public byte ShutterTimeout
    {
        get => GetShutterTimeout();
        set
        {
            SetShutterTimeout(value);
            OnSettingChanged();
        }
    }

    public bool BluetoothBond
    {
        get => GetBluetoothBond();
        set
        {
            SetBluetoothBond(value);
            OnSettingChanged();
        }
    }

    public bool RelayAutoOpen
    {
        get => GetRelayAutoOpen();
        set
        {
            SetRelayAutoOpen(value);
            OnSettingChanged();
        }
    }

    public bool RelayPolarity
    {
        get => GetRelayPolarity();
        set
        {
            SetRelayPolarity(value);
            OnSettingChanged();
        }
    }

    public bool RelayWhenMoving
    {
        get => GetRelayWhenMoving();
        set
        {
            SetRelayWhenMoving(value);
            OnSettingChanged();
        }
    }

    public byte RelayDelay
    {
        get => GetRelayDelay();
        set
        {
            SetRelayDelay(value);
            OnSettingChanged();
        }
    }

    public void ClearRelay()
    {
        var command = new PrivoNex.USB.Ports.CommandBuilder("CLEARRM");
        _Connection.SendLineSet(command);
    }

    /// <summary>
    /// Sends GO with the angle exactly as given; this side does no wrapping.
    /// </summary>
    public void GoToAngle(double angle)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("GO");
        command.Add(angle);
        _Connection.SendLineSet(command);
    }

    /// <summary>
    /// The speed goes out unchecked as the single argument to ROT.
    /// </summary>
    public void RotateAtSpeed(double siderial)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("ROT");
        command.Add(siderial);
        _Connection.SendLineSet(command);
    }

    public void RotateLeft()
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("ROT L");
        _Connection.SendLineSet(command);
    }

    public void RotateRight()
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("ROT R");
        _Connection.SendLineSet(command);
    }

    public void RotateStop()
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("ROT S");
        _Connection.SendLineSet(command);
    }

    /// <summary>
    /// Sends no angle; the controller's own stored angle is not read or passed from here.
    /// </summary>
    public void FindHome()
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("GO H");
        _Connection.SendLineSet(command);
    }

    public void Park()
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("GO P");
        _Connection.SendLineSet(command);
    }

    public void Stop()
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("STOP");
        _Connection.SendLineSet(command);
    }

    public void Open()
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("OPEN");
        _Connection.SendLineSet(command);
    }

    public void Close()
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("CLOSE");
        _Connection.SendLineSet(command);
    }

    public void Calibrate()
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("CALIBRATE");
        _Connection.SendLineSet(command);
    }

    public void RestoreToInstall()
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("RESTORE");
        _Connection.SendLineSet(command);
    }
    /// <summary>
    /// CallerMemberName gives the setter's property name, so assigning ParkAngle reports
    /// "ParkAngle".
    /// </summary>
    private void OnSettingChanged([CallerMemberName] string caller = null)
    {
        if (caller is not null)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(caller));
        }
    }

    /// <summary>
    /// Re-raises the event with this dome as sender and the same event args.
    /// </summary>
    private void Connection_ConnectionStateChanged(object sender, PrivoNex.USB.Ports.ConnectionStateChangedEventArgs e)
    {
        ConnectionStateChanged?.Invoke(this, e);
    }

    /// <summary>
    /// One poll sends V, plus an extra "1" argument when the firmware reported 1.49 or later; with
    /// _Version still 0, the plain form is used. Any exception, including a reply that fails to
    /// parse, is logged and dropped, and the next tick polls again.
    /// </summary>
    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        try
        {
            PrivoNex.USB.Ports.CommandBuilder builder = new("V");
            if (_Version >= 1.49)
            {
                builder.Add("1");
            }
            var answer = _Connection.SendLineGetLine(builder);

            if (answer is not null)
            {
                // _DroData is replaced only when a reply arrives. After a missing answer, the
                // DroData property keeps the previous snapshot, which is null before the first
                // reply.
                _DroData = new DroData(answer);
                NewDroData?.Invoke(this, new DroDataEventArgs(_DroData));
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in dome tick");
        }
    }
    /// <summary>
    /// Reads the first argument of the VER reply as a double. It is called only from the
    /// constructor, so the polling form is fixed for this object's life.
    /// </summary>
    private void UpdateVersion()
    {
        var answer = _Connection.SendLineGetResponse("VER");
        if (answer is not null)
        {
            _Version = answer.GetArgument<double>(0);
        }
    }

    /// <summary>
    /// An absent response gives a default, here an empty string, so callers cannot tell a blank
    /// value from no answer.
    /// </summary>
    private string GetSerial()
    {
        var answer = _Connection.SendLineGetResponse("SERIAL");
        if (answer is not null)
        {
            return answer.GetArgument<string>(0);
        }
        return "";
    }

    private string GetUID()
    {
        var answer = _Connection.SendLineGetResponse("UID");
        if (answer is not null)
        {
            return answer.GetArgument<string>(0);
        }
        return "";
    }

    private string GetHWRev()
    {
        var answer = _Connection.SendLineGetResponse("HWREV");
        if (answer is not null)
        {
            return answer.GetArgument<string>(0);
        }
        return "";
    }

    private double GetHomeAngle()
    {
        var answer = _Connection.SendLineGetResponse("HOME");
        if (answer is not null)
        {
            return answer.GetArgument<double>(0);
        }
        return 0;
    }

    /// <summary>
    /// Returns SendLineSet's result, which the HomeAngle setter discards. The other Set methods
    /// follow the same shape with their own command word and argument type.
    /// </summary>
    private bool SetHomeAngle(double angle)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("HOME");
        command.Add(angle);
        return _Connection.SendLineSet(command);
    }

    private double GetParkAngle()
    {
        var answer = _Connection.SendLineGetResponse("PARK");
        if (answer is not null)
        {
            return answer.GetArgument<double>(0);
        }
        return 0;
    }

    private bool SetParkAngle(double angle)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("PARK");
        command.Add(angle);
        return _Connection.SendLineSet(command);
    }

    private double GetEncRev()
    {
        var answer = _Connection.SendLineGetResponse("ENCREV");
        if (answer is not null)
        {
            return answer.GetArgument<double>(0);
        }
        return 0;
    }
    private bool SetEncRev(double angle)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("ENCREV");
        command.Add(angle);
        return _Connection.SendLineSet(command);
    }

    private double GetEncBlade()
    {
        var answer = _Connection.SendLineGetResponse("ENCBLADE");
        if (answer is not null)
        {
            return answer.GetArgument<double>(0);
        }
        return 0;
    }
    private bool SetEncBlade(double angle)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("ENCBLADE");
        command.Add(angle);
        return _Connection.SendLineSet(command);
    }

    private double GetEncWheel()
    {
        var answer = _Connection.SendLineGetResponse("ENCWHEEL");
        if (answer is not null)
        {
            return answer.GetArgument<double>(0);
        }
        return 0;
    }
    private bool SetEncWheel(double angle)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("ENCWHEEL");
        command.Add(angle);
        return _Connection.SendLineSet(command);
    }

    /// <summary>
    /// Timeout and relay delay are read back as byte, matching their property type.
    /// </summary>
    private byte GetShutterTimeout()
    {
        var answer = _Connection.SendLineGetResponse("STIMEOUT");
        if (answer is not null)
        {
            return answer.GetArgument<byte>(0);
        }
        return 0;
    }
    private bool SetShutterTimeout(byte timeout)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("STIMEOUT");
        command.Add(timeout);
        return _Connection.SendLineSet(command);
    }

    private bool GetBluetoothBond()
    {
        var answer = _Connection.SendLineGetResponse("BBOND");
        if (answer is not null)
        {
            return answer.GetArgument<bool>(0);
        }
        return false;
    }
    private bool SetBluetoothBond(bool bond)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("BBOND");
        command.Add(bond);
        return _Connection.SendLineSet(command);
    }

    private bool GetRelayAutoOpen()
    {
        var answer = _Connection.SendLineGetResponse("AUTOOPEN");
        if (answer is not null)
        {
            return answer.GetArgument<bool>(0);
        }
        return false;
    }
    private bool SetRelayAutoOpen(bool autoOpen)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("AUTOOPEN");
        command.Add(autoOpen);
        return _Connection.SendLineSet(command);
    }

    private bool GetRelayPolarity()
    {
        var answer = _Connection.SendLineGetResponse("RELAYP");
        if (answer is not null)
        {
            return answer.GetArgument<bool>(0);
        }
        return false;
    }
    private bool SetRelayPolarity(bool polarity)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("RELAYP");
        command.Add(polarity);
        return _Connection.SendLineSet(command);
    }

    private bool GetRelayWhenMoving()
    {
        var answer = _Connection.SendLineGetResponse("WHENMOVING");
        if (answer is not null)
        {
            return answer.GetArgument<bool>(0);
        }
        return false;
    }
    private bool SetRelayWhenMoving(bool whenMoving)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("WHENMOVING");
        command.Add(whenMoving);
        return _Connection.SendLineSet(command);
    }

    private byte GetRelayDelay()
    {
        var answer = _Connection.SendLineGetResponse("RDELAY");
        if (answer is not null)
        {
            return answer.GetArgument<byte>(0);
        }
        return 0;
    }
    private bool SetRelayDelay(byte delay)
    {
        PrivoNex.USB.Ports.CommandBuilder command = new("RDELAY");
        command.Add(delay);
        return _Connection.SendLineSet(command);
    }

    #region IDisposable Support
    private bool _DisposedValue;

    /// <summary>
    /// Stops the poll timer before disposing the connection it uses; the flag makes a second
    /// Dispose do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_DisposedValue)
        {
            if (disposing)
            {
                _Timer.Stop();
                _Timer.Dispose();
                _Connection.Dispose();
            }

            _DisposedValue = true;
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
