// Stand-in for the LibUsbDotNet package: the libusb-1.0 calls that the stand-in makes.
using System.Runtime.InteropServices;

namespace LibUsbDotNet;

internal static class NativeMethods
{
    private const string LibUsb = "libusb-1.0";

    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceDescriptor
    {
        public byte bLength, bDescriptorType;
        public ushort bcdUSB;
        public byte bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
        public ushort idVendor, idProduct, bcdDevice;
        public byte iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
    }

    static NativeMethods()
    {
        // Debian ships only libusb-1.0.so.0 without the -dev package; elsewhere the plain name is found.
        NativeLibrary.SetDllImportResolver(typeof(NativeMethods).Assembly, (name, assembly, path) =>
            name == LibUsb && NativeLibrary.TryLoad("libusb-1.0.so.0", assembly, path, out var handle) ? handle : IntPtr.Zero);
    }

    internal static void Init() { }

    [DllImport(LibUsb)] internal static extern int libusb_init(out IntPtr context);
    [DllImport(LibUsb)] internal static extern void libusb_exit(IntPtr context);
    [DllImport(LibUsb)] internal static extern nint libusb_get_device_list(IntPtr context, out IntPtr list);
    [DllImport(LibUsb)] internal static extern void libusb_free_device_list(IntPtr list, int unrefDevices);
    [DllImport(LibUsb)] internal static extern IntPtr libusb_ref_device(IntPtr device);
    [DllImport(LibUsb)] internal static extern void libusb_unref_device(IntPtr device);
    [DllImport(LibUsb)] internal static extern int libusb_get_device_descriptor(IntPtr device, out DeviceDescriptor descriptor);
    [DllImport(LibUsb)] internal static extern int libusb_open(IntPtr device, out IntPtr handle);
    [DllImport(LibUsb)] internal static extern void libusb_close(IntPtr handle);
    [DllImport(LibUsb)] internal static extern int libusb_claim_interface(IntPtr handle, int interfaceNumber);
    [DllImport(LibUsb)] internal static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, byte[] data, int length);
    [DllImport(LibUsb)] internal static extern int libusb_control_transfer(IntPtr handle, byte requestType, byte request, ushort value, ushort index, byte[]? data, ushort length, uint timeout);
    [DllImport(LibUsb)] internal static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);
}
