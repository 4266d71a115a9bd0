/*
 * Builds request packets for the dome controller. Every packet starts with a category byte from
 * Cmd and a sub-command byte from the matching enum, and setters and some actions append one typed
 * value. DirectDome sends the returned WriteInfo and matches the reply by those two leading bytes.
 * Reading and writing a setting share the same two-byte header, so only the trailing value marks a
 * write.
 */
using PrivoNex.USB;

namespace Pellefen.Core.Direct;

internal static class Command
{
    /// <summary>
    /// Category byte, first in every packet. Values come from declaration order (DeviceInfo 0
    /// through Settings 3), so reordering or inserting members changes what goes on the wire.
    /// </summary>
    public enum Cmd : byte
    {
        DeviceInfo,
        Developer,
        Action,
        Settings,
    }

    #region DeviceInfo

    /// <summary>
    /// Sub-commands under DeviceInfo; their replies are decoded by the CommandConvert method of the
    /// same name.
    /// </summary>
    public enum DeviceInfoCmd : byte
    {
        Dro,
        Version,
        Serial,
        Uid,
        HwRev,
    }

    #endregion

    #region Developer

    /// <summary>
    /// Developer sub-commands; the three Inject entries are followed by a button id byte.
    /// </summary>
    public enum DeveloperCmd : byte
    {
        Default,
        Bootloader,
        Restore,
        StartScreenshot,
        InjectBtnPress,
        InjectBtnRelease,
        InjectBtnClick,
    }

    #endregion

    #region Actions

    /// <summary>
    /// Motion, shutter and relay sub-commands; only GotoAngle and RotateAtSpeed carry a payload, a
    /// double.
    /// </summary>
    public enum ActionCmd : byte
    {
        Default,
        GotoAngle,
        RotateAtSpeed,
        RotateLeft,
        RotateRight,
        RotateStop,
        GotoHome,
        GotoPark,
        Stop,
        Open,
        Close,
        Calibrate,
        ClearRelay,
    }

    #endregion

    #region Settings

    /// <summary>
    /// Setting sub-commands; the same value both reads a setting (header only) and writes it
    /// (header plus value). Reload is pinned to 0 and the rest follow in order, e.g. HomeAngle 1
    /// through RelayDelay 11.
    /// </summary>
    public enum SettingsCmd : byte
    {
        Reload = 0,
        HomeAngle,
        ParkAngle,
        EncRevs,
        EncBlade,
        EncWheel,
        ShutterTimeout,
        BluetoothBond,
        RelayAutoOpen,
        RelayPolarity,
        RelayWhenMoving,
        RelayDelay,
    }

    #endregion

    /// <summary>
    /// Requests a status snapshot; the reply is decoded by CommandConvert.Dro.
    /// </summary>
    public static WriteInfo Dro()
    {
        return DeviceInfoStart(DeviceInfoCmd.Dro);
    }

    public static WriteInfo Version()
    {
        return DeviceInfoStart(DeviceInfoCmd.Version);
    }

    public static WriteInfo Serial()
    {
        return DeviceInfoStart(DeviceInfoCmd.Serial);
    }

    public static WriteInfo Uid()
    {
        return DeviceInfoStart(DeviceInfoCmd.Uid);
    }

    public static WriteInfo HwRev()
    {
        return DeviceInfoStart(DeviceInfoCmd.HwRev);
    }

    /// <summary>
    /// Header-only packet, e.g. Version() yields the bytes [0, 1].
    /// </summary>
    private static WriteInfo DeviceInfoStart(DeviceInfoCmd command)
    {
        var writeInfo = new WriteInfo();
        writeInfo.Add((byte)Cmd.DeviceInfo);
        writeInfo.Add((byte)command);
        return writeInfo;
    }

    public static WriteInfo Bootloader()
    {
        return DeveloperStart(DeveloperCmd.Bootloader);
    }

    public static WriteInfo Restore()
    {
        return DeveloperStart(DeveloperCmd.Restore);
    }

    public static WriteInfo StartScreenshot()
    {
        return DeveloperStart(DeveloperCmd.StartScreenshot);
    }

    /// <summary>
    /// Header [1, 4] followed by the button id cast to a single byte.
    /// </summary>
    public static WriteInfo InjectButtonPress(ButtonId buttonId)
    {
        var writeInfo = DeveloperStart(DeveloperCmd.InjectBtnPress);
        writeInfo.Add((byte)buttonId);
        return writeInfo;
    }

    public static WriteInfo InjectButtonRelease(ButtonId buttonId)
    {
        var writeInfo = DeveloperStart(DeveloperCmd.InjectBtnRelease);
        writeInfo.Add((byte)buttonId);
        return writeInfo;
    }

    public static WriteInfo InjectButtonClick(ButtonId buttonId)
    {
        var writeInfo = DeveloperStart(DeveloperCmd.InjectBtnClick);
        writeInfo.Add((byte)buttonId);
        return writeInfo;
    }

    private static WriteInfo DeveloperStart(DeveloperCmd command)
    {
        var writeInfo = new WriteInfo();
        writeInfo.Add((byte)Cmd.Developer);
        writeInfo.Add((byte)command);
        return writeInfo;
    }

    /// <summary>
    /// Header [2, 1] followed by the angle, encoded by the double overload of WriteInfo.Add.
    /// </summary>
    public static WriteInfo GotoAngle(double angle)
    {
        var writeInfo = ActionStart(ActionCmd.GotoAngle);
        writeInfo.Add(angle);
        return writeInfo;
    }

    /// <summary>
    /// The speed follows the header as a double, encoded the same way as GotoAngle's angle.
    /// </summary>
    public static WriteInfo RotateAtSpeed(double siderial)
    {
        var writeInfo = ActionStart(ActionCmd.RotateAtSpeed);
        writeInfo.Add(siderial);
        return writeInfo;
    }

    public static WriteInfo RotateLeft()
    {
        return ActionStart(ActionCmd.RotateLeft);
    }

    public static WriteInfo RotateRight()
    {
        return ActionStart(ActionCmd.RotateRight);
    }

    public static WriteInfo RotateStop()
    {
        return ActionStart(ActionCmd.RotateStop);
    }

    public static WriteInfo GotoHome()
    {
        return ActionStart(ActionCmd.GotoHome);
    }

    public static WriteInfo GotoPark()
    {
        return ActionStart(ActionCmd.GotoPark);
    }

    public static WriteInfo Stop()
    {
        return ActionStart(ActionCmd.Stop);
    }

    public static WriteInfo Open()
    {
        return ActionStart(ActionCmd.Open);
    }

    public static WriteInfo Close()
    {
        return ActionStart(ActionCmd.Close);
    }

    public static WriteInfo Calibrate()
    {
        return ActionStart(ActionCmd.Calibrate);
    }

    public static WriteInfo ClearRelay()
    {
        return ActionStart(ActionCmd.ClearRelay);
    }

    /// <summary>
    /// Header-only packet for the Action category; commands with a payload append to what it
    /// returns.
    /// </summary>
    private static WriteInfo ActionStart(ActionCmd command)
    {
        var writeInfo = new WriteInfo();
        writeInfo.Add((byte)Cmd.Action);
        writeInfo.Add((byte)command);
        return writeInfo;
    }

    /// <summary>
    /// Read request: header [3, 1] with nothing after it; DirectDome reads the reply's payload as a
    /// double.
    /// </summary>
    public static WriteInfo GetHomeAngle()
    {
        return SettingsStart(SettingsCmd.HomeAngle);
    }

    /// <summary>
    /// Write request: the same header [3, 1] followed by the angle, so the trailing value is what
    /// makes this a write.
    /// </summary>
    public static WriteInfo SetHomeAngle(double angle)
    {
        var writeInfo = SettingsStart(SettingsCmd.HomeAngle);
        writeInfo.Add(angle);
        return writeInfo;
    }

    public static WriteInfo GetParkAngle()
    {
        return SettingsStart(SettingsCmd.ParkAngle);
    }

    public static WriteInfo SetParkAngle(double angle)
    {
        var writeInfo = SettingsStart(SettingsCmd.ParkAngle);
        writeInfo.Add(angle);
        return writeInfo;
    }

    public static WriteInfo GetEncRevs()
    {
        return SettingsStart(SettingsCmd.EncRevs);
    }

    public static WriteInfo SetEncRevs(double revs)
    {
        var writeInfo = SettingsStart(SettingsCmd.EncRevs);
        writeInfo.Add(revs);
        return writeInfo;
    }

    public static WriteInfo GetEncBlade()
    {
        return SettingsStart(SettingsCmd.EncBlade);
    }

    public static WriteInfo SetEncBlade(double blade)
    {
        var writeInfo = SettingsStart(SettingsCmd.EncBlade);
        writeInfo.Add(blade);
        return writeInfo;
    }

    public static WriteInfo GetEncWheel()
    {
        return SettingsStart(SettingsCmd.EncWheel);
    }

    public static WriteInfo SetEncWheel(double wheel)
    {
        var writeInfo = SettingsStart(SettingsCmd.EncWheel);
        writeInfo.Add(wheel);
        return writeInfo;
    }

    public static WriteInfo GetShutterTimeout()
    {
        return SettingsStart(SettingsCmd.ShutterTimeout);
    }

    /// <summary>
    /// The timeout is sent as a single byte, which limits it to 0 to 255.
    /// </summary>
    public static WriteInfo SetShutterTimeout(byte timeout)
    {
        var writeInfo = SettingsStart(SettingsCmd.ShutterTimeout);
        writeInfo.Add(timeout);
        return writeInfo;
    }

    public static WriteInfo GetBluetoothBond()
    {
        return SettingsStart(SettingsCmd.BluetoothBond);
    }

    /// <summary>
    /// The bool payload uses the bool overload of WriteInfo.Add; the matching getter in DirectDome
    /// treats a reply byte of 1 as true.
    /// </summary>
    public static WriteInfo SetBluetoothBond(bool bond)
    {
        var writeInfo = SettingsStart(SettingsCmd.BluetoothBond);
        writeInfo.Add(bond);
        return writeInfo;
    }

    public static WriteInfo GetRelayAutoOpen()
    {
        return SettingsStart(SettingsCmd.RelayAutoOpen);
    }

    public static WriteInfo SetRelayAutoOpen(bool open)
    {
        var writeInfo = SettingsStart(SettingsCmd.RelayAutoOpen);
        writeInfo.Add(open);
        return writeInfo;
    }

    public static WriteInfo GetRelayPolarity()
    {
        return SettingsStart(SettingsCmd.RelayPolarity);
    }

    public static WriteInfo SetRelayPolarity(bool polarity)
    {
        var writeInfo = SettingsStart(SettingsCmd.RelayPolarity);
        writeInfo.Add(polarity);
        return writeInfo;
    }

    public static WriteInfo GetRelayWhenMoving()
    {
        return SettingsStart(SettingsCmd.RelayWhenMoving);
    }

    public static WriteInfo SetRelayWhenMoving(bool moving)
    {
        var writeInfo = SettingsStart(SettingsCmd.RelayWhenMoving);
        writeInfo.Add(moving);
        return writeInfo;
    }

    public static WriteInfo GetRelayDelay()
    {
        return SettingsStart(SettingsCmd.RelayDelay);
    }

    /// <summary>
    /// The delay goes out as one byte, range 0 to 255.
    /// </summary>
    public static WriteInfo SetRelayDelay(byte delay)
    {
        var writeInfo = SettingsStart(SettingsCmd.RelayDelay);
        writeInfo.Add(delay);
        return writeInfo;
    }

    /// <summary>
    /// Shared header for every setting read and write; each Get and Set pair differs only in the
    /// appended value.
    /// </summary>
    private static WriteInfo SettingsStart(SettingsCmd command)
    {
        var writeInfo = new WriteInfo();
        writeInfo.Add((byte)Cmd.Settings);
        writeInfo.Add((byte)command);
        return writeInfo;
    }
}

/// <summary>
/// Thrown by DirectDome when the device answers a request with a non-zero status.
/// </summary>
public class CommandFailedException : Exception { }
