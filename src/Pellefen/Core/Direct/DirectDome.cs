/*
 * Drives one USB-attached dome controller with request/response packets built by Command and
 * decoded by CommandConvert. All device traffic takes one single-slot semaphore, so only one
 * request is in flight and a reply can be matched to it by its two echoed header bytes. The
 * constructor starts a background loop that polls a status snapshot every UpdateInterval
 * milliseconds, stores it and raises NewDroData. Most properties and methods map onto one setting
 * read, setting write or action. Dispose cancels the token shared by the loop and the response
 * waits.
 */
using PrivoNex.USB;
using PrivoNex.USB.Ports;
using Serilog;
using System.Runtime.CompilerServices;

namespace Pellefen.Core.Direct;

public class DirectDome : IDome, IDisposable
{
    /// <summary>
    /// Cancelled by Dispose; its token ends the polling loop and is passed to every response wait.
    /// </summary>
    private readonly CancellationTokenSource _CancellationTokenSource = new();

    /// <summary>
    /// USB vendor and product identifiers that GetDevices filters on.
    /// </summary>
    private const ushort ROTATION_VID = 13714;
    private const ushort ROTATION_PID = 1001;

    private readonly EsDevice _Device;

    private bool _DisposedValue = false;


    /// <summary>
    /// Critical section
    /// </summary>
    SemaphoreSlim _Semaphore;

    /// <summary>
    /// Name of the method holding _Semaphore, empty when it is free; used only to name the holder
    /// in WriteAsync's timeout message.
    /// </summary>
    string _SemaphoreLock = string.Empty;

    private readonly CancellationToken _TickThreadToken;
    /// <summary>
    /// Milliseconds the polling loop sleeps between snapshots; cut to whole milliseconds when used,
    /// so 250.9 sleeps 250.
    /// </summary>
    private double _UpdateInterval;

    private DroData _DroData;

    public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;
    public event EventHandler<DroDataEventArgs>? NewDroData;
    public event EventHandler<SettingChangedEventArgs>? SettingChanged;

    /// <summary>
    /// Number of send attempts Write makes; WriteAsync takes its own count instead.
    /// </summary>
    public int Retry { get; set; }

    public IUSBDevice Connection { get => _Device; }

    public double UpdateInterval
    {
        get => _UpdateInterval;
        set
        {
            _UpdateInterval = value;
            Log.Information("DirectDome UpdateInterval:{interval}", _UpdateInterval);
        }
    }

    public DroData DroData { get => _DroData; }


    /// <summary>
    /// Polling starts before the constructor returns, so handlers attached afterwards can miss the
    /// first snapshots. Each attempt waits up to 500 ms for a reply.
    /// </summary>
    public DirectDome(EsDevice device)
    {
        Retry = 2;
        _Semaphore = new SemaphoreSlim(1, 1);

        _Device = device;
        _Device.DeviceUnplugged += Device_DeviceUnplugged;
        _Device.DeviceReconnected += Device_DeviceReconnected;
        _Device.InTimeoutMilliSeconds = 100;
        _Device.OutTimeoutMilliSeconds = 100;
        _Device.ResponseTimeoutMilliSeconds = 500;
        _UpdateInterval = 200;
        _TickThreadToken = _CancellationTokenSource.Token;
        Task.Run(() => TickThread(_TickThreadToken));
    }

    #region Queries

    public double Version
    {
        get
        {
            // Combines major and minor as major + minor/100 and drops the build, e.g. 2.7.3 gives
            // 2.07 and 1.23.0 gives 1.23.
            var version = CommandConvert.Version(Write(Command.Version()));
            return version.Major + (double)version.Minor / 100;
        }
    }

    public string Serial => CommandConvert.Serial(Write(Command.Serial()));

    public string UID => CommandConvert.Uid(Write(Command.Uid()));

    public string HWRev => CommandConvert.HwRev(Write(Command.HwRev()));

    public double HomeAngle
    {
        // Write has already skipped the echoed header, so the next value is the setting itself.
        get => Write(Command.GetHomeAngle()).GetNextDouble();
        set
        {
            WriteSetCommand(Command.SetHomeAngle(value));
            // Not reached when WriteSetCommand throws, so a rejected write raises no
            // SettingChanged; the event carries the name "HomeAngle".
            OnSettingChanged(); 
        }
    }

    public double ParkAngle
    {
        get => Write(Command.GetParkAngle()).GetNextDouble();
        set
        {
            WriteSetCommand(Command.SetParkAngle(value));
            OnSettingChanged();
        }
    }

    public double EncRev
    {
        get => Write(Command.GetEncRevs()).GetNextDouble();
        set
        {
            WriteSetCommand(Command.SetEncRevs(value));
            OnSettingChanged();
        }
    }

    public double EncBlade
    {
        get => Write(Command.GetEncBlade()).GetNextDouble();
        set
        {
            WriteSetCommand(Command.SetEncBlade(value));
            OnSettingChanged();
        }
    }

    public double EncWheel
    {
        get => Write(Command.GetEncWheel()).GetNextDouble();
        set
        {
            WriteSetCommand(Command.SetEncWheel(value));
            OnSettingChanged();
        }
    }

    public byte ShutterTimeout
    {
        get => Write(Command.GetShutterTimeout()).GetNextByte();
        set
        {
            WriteSetCommand(Command.SetShutterTimeout(value));
            OnSettingChanged();
        }
    }

    public bool BluetoothBond
    {
        // Only a reply byte of exactly 1 counts as true; 0, 2 or any other value reads as false.
        get => Write(Command.GetBluetoothBond()).GetNextByte() == 1;
        set
        {
            WriteSetCommand(Command.SetBluetoothBond(value));
        }
    }

    public bool RelayAutoOpen
    {
        get => Write(Command.GetRelayAutoOpen()).GetNextByte() == 1;
        set
        {
            WriteSetCommand(Command.SetRelayAutoOpen(value));
        }
    }
    public bool RelayPolarity
    {
        get => Write(Command.GetRelayPolarity()).GetNextByte() == 1;
        set
        {
            WriteSetCommand(Command.SetRelayPolarity(value));
            OnSettingChanged();
        }
    }

    public bool RelayWhenMoving
    {
        get => Write(Command.GetRelayWhenMoving()).GetNextByte() == 1;
        set
        {
            WriteSetCommand(Command.SetRelayWhenMoving(value));
            OnSettingChanged();
        }
    }
    public byte RelayDelay
    {
        get => Write(Command.GetRelayDelay()).GetNextByte();
        set
        {
            WriteSetCommand(Command.SetRelayDelay(value));
            OnSettingChanged();
        }
    }

    #endregion

    public void ClearRelay()
    {
        WriteSetCommand(Command.ClearRelay());
    }

    public void GoToAngle(double angle)
    {
        WriteSetCommand(Command.GotoAngle(angle));
    }

    public void RotateAtSpeed(double siderial)
    {
        WriteSetCommand(Command.RotateAtSpeed(siderial));
    }

    public void RotateLeft()
    {
        WriteSetCommand(Command.RotateLeft());
    }

    public void RotateRight()
    {
        WriteSetCommand(Command.RotateRight());
    }

    public void RotateStop()
    {
        WriteSetCommand(Command.RotateStop());
    }

    public void FindHome()
    {
        WriteSetCommand(Command.GotoHome());
    }

    public void Park()
    {
        WriteSetCommand(Command.GotoPark());
    }

    public void Stop()
    {
        WriteSetCommand(Command.Stop());
    }

    public void Open()
    {
        WriteSetCommand(Command.Open());
    }

    public void Close()
    {
        WriteSetCommand(Command.Close());
    }

    public void Calibrate()
    {
        WriteSetCommand(Command.Calibrate());
    }

    public void RestoreToInstall()
    {
        WriteSetCommand(Command.Restore());
    }

    /// <summary>
    /// Takes the semaphore itself instead of using Write, because the image arrives as a separate
    /// bulk transfer after the normal reply.
    /// </summary>
    public byte[] GetScreenshot()
    {
        if (_DisposedValue)
        {
            return Array.Empty<byte>();
        }

        _Semaphore.Wait();
        _SemaphoreLock = nameof(GetScreenshot);

        try
        {
            // Drains leftover bulk data so an earlier transfer is not taken for this image.
            _Device.BulkReadFlush();
            var writeInfo = Command.StartScreenshot();
            writeInfo.ResetSemaphone();
            _Device.Write(writeInfo);
            // A single attempt with a fixed 100 ms wait, unlike Write, which retries on the
            // device's response timeout.
            writeInfo.AwaitResponse(100, _CancellationTokenSource.Token);

            if (writeInfo.ReadInfo == null)
            {
                Log.Information("DirectDome Write Timeout");
                throw new TimeoutException();
            }

            if (writeInfo.IsResponseMismatch())
            {
                Log.Information("(DirectDome Write Response Mismatch");
                throw new ResponseMismatchException();
            }

            writeInfo.ReadInfo.ResetReadIndex();
            writeInfo.ReadInfo.GetNextByte();
            writeInfo.ReadInfo.GetNextByte();

            if (writeInfo.ReadInfo.Status != 0)
            {
                throw new CommandFailedException();
            }

            // The image must be exactly 1024 bytes read within 100 ms; any other count throws
            // ResponseMismatchException.
            var data = new byte[1024];
            var read = _Device.BulkRead(data, 100);

            if (read != 1024)
            {
                Log.Information("DirectDome GetScreenshot Length Mismatch");
                throw new ResponseMismatchException();
            }

            return data;
        }
        finally
        {
            _SemaphoreLock = string.Empty;
            _Semaphore.Release();
        }
    }

    public void InjectButtonPress(ButtonId buttonId)
    {
        WriteSetCommand(Command.InjectButtonPress(buttonId));
    }

    public void InjectButtonRelease(ButtonId buttonId)
    {
        WriteSetCommand(Command.InjectButtonRelease(buttonId));
    }

    public void InjectButtonClick(ButtonId buttonId)
    {
        WriteSetCommand(Command.InjectButtonClick(buttonId));
    }

    /// <summary>
    /// Sends a request and returns its reply positioned at the payload. Once disposed, or while the
    /// device is reconnecting, it sends nothing and returns an empty ReadInfo instead of throwing.
    /// </summary>
    internal ReadInfo Write(WriteInfo writeInfo)
    {
        if (_DisposedValue || _Device.Reconnecting)
        {
            return new ReadInfo(Array.Empty<byte>(), 0);
        }

        _Semaphore.Wait();
        _SemaphoreLock = nameof(Write);

        try
        {
            // Each attempt resends the same packet, and a missing reply or a reply to another
            // command starts the next one. With Retry = 2, two silent attempts end in a
            // TimeoutException after the second wait.
            for (int i = 0; i < Retry; i++)
            {
                writeInfo.ResetSemaphone();
                _Device.Write(writeInfo);
                writeInfo.AwaitResponse((int)_Device.ResponseTimeoutMilliSeconds, _CancellationTokenSource.Token);

                if (writeInfo.IsResponseMismatch() || writeInfo.ReadInfo == null)
                {
                    continue;
                }

                break;
            }

            // Only the last attempt counts here: no reply throws TimeoutException, and a reply to
            // another command throws ResponseMismatchException.
            if (writeInfo.ReadInfo == null)
            {
                Log.Information("DirectDome Write Timeout");
                throw new TimeoutException();
            }

            if (writeInfo.IsResponseMismatch())
            {
                Log.Information("(DirectDome Write Response Mismatch");
                throw new ResponseMismatchException();
            }

            // Rewinds the reply and skips its echoed category and sub-command bytes, so callers
            // read the payload first.
            writeInfo.ReadInfo.ResetReadIndex();
            writeInfo.ReadInfo.GetNextByte();
            writeInfo.ReadInfo.GetNextByte();

            return writeInfo.ReadInfo;
        }
        finally
        {
            _SemaphoreLock = string.Empty;
            _Semaphore.Release();
        }
    }

    /// <summary>
    /// Async variant used by the polling loop. It waits at most 1000 ms for the semaphore and
    /// otherwise throws TimeoutException naming the holder; unlike Write, it does not check
    /// Reconnecting.
    /// </summary>
    internal async Task<ReadInfo> WriteAsync(WriteInfo writeInfo, int retry = 10)
    {
        if (_DisposedValue)
        {
            return new ReadInfo(Array.Empty<byte>(), 0);
        }

        var acquired = await _Semaphore.WaitAsync(1000);

        if (acquired)
        {
            _SemaphoreLock = nameof(WriteAsync);

            try
            {
                var i = 0;

                // i counts only failed attempts, so the loop stops at the first good reply or
                // after retry failures; the count goes into the timeout message.
                while (i < retry)
                {
                    writeInfo.ResetSemaphone();
                    _Device.Write(writeInfo);
                    await writeInfo.AwaitResponseAsync((int)_Device.ResponseTimeoutMilliSeconds, _CancellationTokenSource.Token);

                    if (writeInfo.IsResponseMismatch() ||
                        writeInfo.ReadInfo == null)
                    {
                        i++;
                        continue;
                    }

                    break;
                }

                if (writeInfo.ReadInfo == null)
                {
                    Log.Information("DirectDome Write Timeout");
                    throw new TimeoutException($"Retry: {i}");
                }

                if (writeInfo.IsResponseMismatch())
                {
                    Log.Information("DirectDome Write Response Mismatch");
                    throw new ResponseMismatchException();
                }

                writeInfo.ReadInfo.ResetReadIndex();
                writeInfo.ReadInfo.GetNextByte();
                writeInfo.ReadInfo.GetNextByte();

                return writeInfo.ReadInfo;
            }
            finally
            {
                _SemaphoreLock = string.Empty;
                _Semaphore.Release();
            }
        }
        else
        {
            Log.Information("DirectDome WriteAsync Timeout");
            throw new TimeoutException("Could not acquire Semaphore, being held by:" + _SemaphoreLock);
        }
    }

    /// <summary>
    /// For commands whose reply carries only a status: a non-zero Status throws
    /// CommandFailedException. Once disposed, it returns without sending.
    /// </summary>
    internal void WriteSetCommand(WriteInfo writeInfo)
    {
        if (_DisposedValue)
        {
            return;
        }

        var readInfo = Write(writeInfo);

        if (readInfo.Status != 0)
        {
            throw new CommandFailedException();
        }
    }

    private void WriteNoResponse(WriteInfo writeInfo)
    {
        _Semaphore.Wait();
        _SemaphoreLock = nameof(WriteNoResponse);

        try
        {
            _Device.Write(writeInfo);
        }
        finally
        {
            _SemaphoreLock = string.Empty;
            _Semaphore.Release();
        }
    }

    /// <summary>
    /// Async void method started by Task.Run. Each pass polls once, logs and swallows any failure
    /// so one bad poll does not end the loop, then blocks the thread for UpdateInterval ms. Only
    /// cancellation ends it.
    /// </summary>
    private async void TickThread(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // The snapshot is stored before the event fires, so handlers and the DroData
                // property see the same value.
                _DroData = CommandConvert.Dro(await WriteAsync(Command.Dro()));
                NewDroData?.Invoke(this, new DroDataEventArgs(_DroData));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "DirectDome TickThread Exception");
            }

            Thread.Sleep((int)UpdateInterval);
        }

        Log.Information("DirectDome Exit Tick Thread");
    }

    private void Device_DeviceReconnected(object? sender, EventArgs e)
    {
        ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(true));
    }

    private void Device_DeviceUnplugged(object? sender, EventArgs e)
    {
        ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(false));
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, e.g. "ParkAngle" from the ParkAngle
    /// setter.
    /// </summary>
    private void OnSettingChanged([CallerMemberName] string? caller = default)
    {
        if (caller == default)
        {
            return;
        }

        SettingChanged?.Invoke(this, new SettingChangedEventArgs(caller));
    }

    /// <summary>
    /// Creates one DirectDome per matching USB device, and each starts its own polling loop at
    /// once, so the caller owns them and must dispose each one.
    /// </summary>
    public static List<DirectDome> GetDevices()
    {
        var list = new List<DirectDome>();
        var devices = EsDevice.GetDevices(ROTATION_VID, ROTATION_PID);

        foreach (var device in devices)
        {
            list.Add(new DirectDome(device));
        }

        return list;
    }

    /// <summary>
    /// Cancels before disposing the semaphore, so the loop and response waits see cancellation
    /// first. Setting _DisposedValue makes later writes return early, and a second call does
    /// nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_DisposedValue)
        {
            if (disposing)
            {
                _CancellationTokenSource.Cancel();
                _Device.DeviceUnplugged -= Device_DeviceUnplugged;
                _Device.DeviceReconnected -= Device_DeviceReconnected;
                _Semaphore.Dispose();
            }

            _DisposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

public static class ExtensionMethods
{
    /// <summary>
    /// Compares the first two request bytes with the first two reply bytes, and a difference in
    /// either means a mismatch. A missing reply or one shorter than two bytes reports no mismatch,
    /// so callers check ReadInfo for null separately.
    /// </summary>
    public static bool IsResponseMismatch(this WriteInfo info)
    {
        if (info.Data.Count < 2)
        {
            return false;
        }

        if (info.ReadInfo == null)
        {
            return false;
        }

        if (info.ReadInfo.Data.Length < 2)
        {
            return false;
        }

        var cmd = info.Data[0];
        var subCmd = info.Data[1];

        var responseCmd = info.ReadInfo.Data[0];
        var responseSubCmd = info.ReadInfo.Data[1];

        return cmd != responseCmd || !(subCmd == responseSubCmd);
    }
}

/// <summary>
/// Thrown when a reply belongs to another request, or a screenshot has the wrong length.
/// </summary>
public class ResponseMismatchException : Exception { }
