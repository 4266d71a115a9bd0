// Stand-in for the LibUsbDotNet package: a libusb-1.0 context and its devices (3.x names).
using System.Runtime.InteropServices;
using System.Text;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.LibUsb;

/// <summary>A libusb context; disposing it disposes the devices it found.</summary>
public class UsbContext : IDisposable
{
    private readonly IntPtr _Context;
    private readonly List<UsbDevice> _Devices = new();

    public UsbContext()
    {
        NativeMethods.Init();
        var result = NativeMethods.libusb_init(out _Context);
        if (result != 0)
        {
            throw new UsbException("libusb_init", (Error)result);
        }
    }

    /// <summary>The devices whose ids match the finder's.</summary>
    public List<IUsbDevice> FindAll(UsbDeviceFinder finder)
    {
        var found = new List<IUsbDevice>();
        var count = (int)NativeMethods.libusb_get_device_list(_Context, out var list);
        for (var i = 0; i < count; i++)
        {
            var device = Marshal.ReadIntPtr(list, i * IntPtr.Size);
            if (NativeMethods.libusb_get_device_descriptor(device, out var descriptor) == 0 &&
                descriptor.idVendor == finder.Vid && descriptor.idProduct == finder.Pid)
            {
                var usbDevice = new UsbDevice(NativeMethods.libusb_ref_device(device));
                _Devices.Add(usbDevice);
                found.Add(usbDevice);
            }
        }
        if (count >= 0)
        {
            NativeMethods.libusb_free_device_list(list, 1);
        }
        return found;
    }

    public void Dispose()
    {
        foreach (var device in _Devices)
        {
            device.Dispose();
        }
        _Devices.Clear();
        NativeMethods.libusb_exit(_Context);
    }
}

/// <summary>A device of a <see cref="UsbContext"/>.</summary>
public class UsbDevice : IUsbDevice
{
    private const uint ControlTimeout = 1000;

    private IntPtr _Device;
    private IntPtr _Handle;

    internal UsbDevice(IntPtr device)
    {
        _Device = device;
    }

    public void Open()
    {
        var result = NativeMethods.libusb_open(_Device, out _Handle);
        if (result != 0)
        {
            throw new UsbException("libusb_open", (Error)result);
        }
    }

    public void Close()
    {
        if (_Handle != IntPtr.Zero)
        {
            NativeMethods.libusb_close(_Handle);
            _Handle = IntPtr.Zero;
        }
    }

    public void ClaimInterface(int interfaceID)
    {
        var result = NativeMethods.libusb_claim_interface(_Handle, interfaceID);
        if (result != 0)
        {
            throw new UsbException("libusb_claim_interface", (Error)result);
        }
    }

    /// <summary>The ASCII string descriptor, or null when the device gives none.</summary>
    public string? GetStringDescriptor(byte descriptorIndex)
    {
        var buffer = new byte[256];
        var length = NativeMethods.libusb_get_string_descriptor_ascii(_Handle, descriptorIndex, buffer, buffer.Length);
        return length < 0 ? null : Encoding.ASCII.GetString(buffer, 0, length);
    }

    /// <summary>Sends a control request with no data stage; returns libusb's result.</summary>
    public int ControlTransfer(UsbSetupPacket setupPacket)
    {
        return NativeMethods.libusb_control_transfer(_Handle, setupPacket.RequestType, setupPacket.Request,
            (ushort)setupPacket.Value, (ushort)setupPacket.Index, null, 0, ControlTimeout);
    }

    public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
    {
        return new UsbEndpointReader(_Handle, (byte)readEndpointID);
    }

    public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
    {
        return new UsbEndpointWriter(_Handle, (byte)writeEndpointID);
    }

    public void Dispose()
    {
        Close();
        if (_Device != IntPtr.Zero)
        {
            NativeMethods.libusb_unref_device(_Device);
            _Device = IntPtr.Zero;
        }
    }
}
