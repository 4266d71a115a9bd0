// Stand-in for the LibUsbDotNet package: device finder, setup packet, endpoint ids (3.x names).
namespace LibUsbDotNet.Main;

/// <summary>Matches devices by vendor and product id.</summary>
public class UsbDeviceFinder(int vid, int pid)
{
    public int Vid { get; } = vid;
    public int Pid { get; } = pid;
}

/// <summary>The setup stage of a control transfer.</summary>
public readonly struct UsbSetupPacket(byte requestType, byte request, int value, int index, int length)
{
    public byte RequestType { get; } = requestType;
    public byte Request { get; } = request;
    public int Value { get; } = value;
    public int Index { get; } = index;
    public int Length { get; } = length;
}

/// <summary>Bulk IN endpoint addresses.</summary>
public enum ReadEndpointID : byte
{
    /// <summary>
    /// Only Ep01 is defined here, while LibUsbDotNet's enum runs to Ep15.
    /// </summary>
    Ep01 = 0x81,
}

/// <summary>Bulk OUT endpoint addresses.</summary>
public enum WriteEndpointID : byte
{
    Ep01 = 0x01,
}
