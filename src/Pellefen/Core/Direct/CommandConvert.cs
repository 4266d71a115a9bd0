using System.Text;
using PrivoNex.USB;

namespace Pellefen.Core.Direct;

internal static class CommandConvert
{
    public static DroData Dro(ReadInfo read)
    {
        var position = read.GetNextDouble();
        var domeState = (DomeState)read.GetNextByte();
        var azimuth = read.GetNextDouble();
        var azimuthSpeed = read.GetNextDouble();
        var azimuthDirection = (Direction)read.GetNextByte();
        var shutterState = (ShutterState)read.GetNextByte();
        var azimuthTicks = read.GetNextUInt16();
        var azimuthSpeedTicks = read.GetNextUInt16();
        var encoder = read.GetNextInt32();
        var encoderRaw = read.GetNextInt32();
        var spaceToMove = read.GetNextInt32();
        var encoderTicks = read.GetNextInt32();
        var relayState = (RelayState)read.GetNextByte();
        var domeError = (DomeError)read.GetNextByte();

        return new DroData(position, domeState, azimuth, azimuthSpeed, azimuthDirection, shutterState,
            azimuthTicks, azimuthSpeedTicks, encoder, encoderRaw, spaceToMove, encoderTicks, relayState, domeError);
    }

    public static Version Version(ReadInfo read)
    {
        return new Version(read.GetNextUInt16(), read.GetNextUInt16(), read.GetNextUInt16());
    }

    public static string Serial(ReadInfo read)
    {
        var data = read.GetRemainingData();
        return Encoding.ASCII.GetString(data).Replace("\0", "");
    }

    public static string Uid(ReadInfo read)
    {
        var data = read.GetRemainingData();
        var result = new StringBuilder(data.Length * 2);

        foreach (var b in data)
        {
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
