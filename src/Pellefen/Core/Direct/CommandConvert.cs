/*
 * Decodes device reply payloads into values, reading from a ReadInfo that DirectDome has already
 * moved past the two echoed header bytes.
 */
using System.Text;
using PrivoNex.USB;

namespace Pellefen.Core.Direct;

internal static class CommandConvert
{
    /// <summary>
    /// Fields are read strictly in the device's packet order; adding, removing or resizing one
    /// shifts every field after it.
    /// </summary>
    public static DroData Dro(ReadInfo read)
    {
        var angle = read.GetNextDouble();
        var domeState = (DomeState)read.GetNextByte();
        var sidereal = read.GetNextDouble();
        var targetAngle = read.GetNextDouble();
        var direction = (Direction)read.GetNextByte();
        var shutterState = (ShutterState)read.GetNextByte();
        var shutterPercent = read.GetNextUInt16();
        var shutterVoltage = read.GetNextUInt16();
        var shutterCurrent = read.GetNextInt32();
        var encoderCount = read.GetNextInt32();
        var shutterTemperature = read.GetNextInt32();
        var shutterAccCharge = read.GetNextInt32();
        var relayState = (RelayState)read.GetNextByte();
        var domeError = (DomeError)read.GetNextByte();

        return new DroData(angle, domeState, sidereal, targetAngle, direction, shutterState,
            shutterPercent, shutterVoltage, shutterCurrent, encoderCount, shutterTemperature, shutterAccCharge, relayState, domeError);
    }

    public static Version Version(ReadInfo read)
    {
        // Three 16-bit fields taken as major, minor and build, e.g. 2, 7, 3 becomes 2.7.3.
        return new Version(read.GetNextUInt16(), read.GetNextUInt16(), read.GetNextUInt16());
    }

    public static string Serial(ReadInfo read)
    {
        // The rest of the packet is read as ASCII with every NUL byte removed, so zero padding
        // anywhere in the field disappears.
        var data = read.GetRemainingData();
        return Encoding.ASCII.GetString(data).Replace("\0", "");
    }

    public static string Uid(ReadInfo read)
    {
        var data = read.GetRemainingData();
        var result = new StringBuilder(data.Length * 2);

        foreach (var b in data)
        {
            // Two lowercase hex digits per byte, e.g. bytes 0x0A, 0xFF give "0aff".
            result.AppendFormat("{0:x2}", b);
        }

        return result.ToString();
    }

    public static string HwRev(ReadInfo read)
    {
        var data = read.GetRemainingData();
        return Encoding.ASCII.GetString(data).Replace("\0", "");
    }
}
