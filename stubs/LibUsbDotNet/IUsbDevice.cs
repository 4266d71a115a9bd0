// Stand-in for the LibUsbDotNet package: the device interface, its endpoints, errors (3.x names).
using LibUsbDotNet.Main;

namespace LibUsbDotNet;

/// <summary>The libusb result codes.</summary>
public enum Error
{
    Success = 0,
    Io = -1,
    InvalidParam = -2,
    Access = -3,
    NoDevice = -4,
    NotFound = -5,
    Busy = -6,
    Timeout = -7,
    Overflow = -8,
    Pipe = -9,
    Interrupted = -10,
    NoMem = -11,
    NotSupported = -12,
    Other = -99,
}

/// <summary>A libusb call that failed.</summary>
public class UsbException(string call, Error error) : Exception($"{call}: {error}") { }

/// <summary>A USB device: open it, claim an interface, then transfer.</summary>
public interface IUsbDevice : IDisposable
{
    void Open();
    void Close();
    void ClaimInterface(int interfaceID);
    string? GetStringDescriptor(byte descriptorIndex);
    int ControlTransfer(UsbSetupPacket setupPacket);
    UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID);
    UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID);
}

/// <summary>A bulk endpoint of an open device.</summary>
public abstract class UsbEndpointBase
{
    private readonly IntPtr _Handle;
    private readonly byte _Endpoint;

    internal UsbEndpointBase(IntPtr handle, byte endpoint)
    {
        _Handle = handle;
        _Endpoint = endpoint;
    }

    protected UsbEndpointBase() { }

    protected Error Transfer(byte[] buffer, int timeout, out int transferLength)
    {
        return (Error)NativeMethods.libusb_bulk_transfer(_Handle, _Endpoint, buffer, buffer.Length, out transferLength, (uint)timeout);
    }
}

/// <summary>A bulk IN endpoint.</summary>
public class UsbEndpointReader : UsbEndpointBase
{
    internal UsbEndpointReader(IntPtr handle, byte endpoint) : base(handle, endpoint) { }

    protected UsbEndpointReader() { }

    public virtual Error Read(byte[] buffer, int timeout, out int transferLength)
    {
        return Transfer(buffer, timeout, out transferLength);
    }

    /// <summary>Reads and drops whatever the device still has queued.</summary>
    public void ReadFlush()
    {
        var buffer = new byte[64];
        while (Read(buffer, 10, out var length) == Error.Success && length > 0) { }
    }
}

/// <summary>A bulk OUT endpoint.</summary>
public class UsbEndpointWriter : UsbEndpointBase
{
    internal UsbEndpointWriter(IntPtr handle, byte endpoint) : base(handle, endpoint) { }

    protected UsbEndpointWriter() { }

    public virtual Error Write(byte[] buffer, int timeout, out int transferLength)
    {
        return Transfer(buffer, timeout, out transferLength);
    }
}
