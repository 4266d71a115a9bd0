/*
 * Runs a firmware update through a bootloader wrapper built around a connection, and offers static
 * helpers that drive the power latches of attached shutter devices. Update opens the connection
 * and re-raises the bootloader's progress and completion events as its own. It then runs connect,
 * global erase and hex-file download in that order, and a failing step throws UpdateException. Its
 * finally block closes the connection, removes the handlers and disposes the bootloader. The two
 * static helpers share one lock, use the CP210x native libraries on Windows and LibUsbDotNet
 * control transfers elsewhere, and each returns how many matching devices it drove.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using PrivoNex.USB.Ports;
using PrivoNex.Update;
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using Serilog;
using Encoding = System.Text.Encoding;

namespace Pellefen;

//
// Implementation of the Updater interface using the Pellefen Bootloader Protocol
//
public class BlueNrgUpdater : IUpdate, IProgressEvent, IDisposable
{
    /// <summary>
    /// Static and shared by every instance, so the toggle and reset sequences are serialized
    /// process-wide and their latch writes cannot interleave on one device.
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>
    /// The Firmware or Database configuration file to open
    /// </summary>
    private readonly HexFile _File;

    /// <summary>
    /// The abstraction of the PellefenBootloader class
    /// </summary>
    private readonly PellefenBlueNrgBootloader _Bootloader = null!;

    //
    // P/Invokes
    //

    [DllImport("CP210xManufacturing.dll")]
    private static extern int CP210x_GetNumDevices(ref int numOfDevices);

    [DllImport("CP210xManufacturing.dll")]
    private static extern int CP210x_Open(int deviceNum, ref IntPtr handle);

    [DllImport("CP210xManufacturing.dll")]
    private static extern int CP210x_Close(IntPtr handle);

    /// <summary>
    /// Fills data with the device's product string and lpbLength with its length; callers pass
    /// 256-byte buffers for both and read only data, decoded as ASCII.
    /// </summary>
    [DllImport("CP210xManufacturing.dll")]
    private static extern int CP210x_GetDeviceProductString(IntPtr handle, byte[] data, byte[] lpbLength,
        bool bConvertedToAscii);

    /// <summary>
    /// Only the latch bits set in mask take the matching bits of latch; every caller here passes
    /// mask 0b11, so only the two lowest bits are driven.
    /// </summary>
    [DllImport("CP210xRuntime.dll")]
    private static extern int CP210xRT_WriteLatch(IntPtr handle, ushort mask, ushort latch);

    public BlueNrgUpdater(IBasicConnection connection, HexFile file)
    {
        _File = file;
        // The connection is only opened later, in Update.
        _Bootloader = new PellefenBlueNrgBootloader(connection);
    }

    //
    // Interface events
    //
    public event EventHandler<UpdateMessageEventArgs>? UpdateMessage;
    /// <summary>
    /// ProgressChanged and Completed are re-raised from the bootloader with this updater as sender,
    /// and only while Update has its handlers subscribed.
    /// </summary>
    public event EventHandler<ProgressEventArgs>? ProgressChanged;
    public event EventHandler<EventArgs>? Completed;

    /// <summary>
    /// An Updater is a class that updates a module's firmware or database configuration
    /// </summary>
    #region Interface

    public int Priority { get; set; }

    /// <summary>
    /// The name of the Updater
    /// </summary>
    public string Name => _Bootloader.Connection.ConnectionName;

    /// <summary>
    /// Update's purpose in life
    /// </summary>
    public void Update()
    {
        Log.Information("Starting BlueNrgUpdater...");

        // Open the connection
        _Bootloader.Connection.TryOpen();

        // Subscribe to the bootloaders events
        _Bootloader.ProgressChanged += Bootloader_ProgressChanged;
        _Bootloader.Completed += Bootloader_Completed;

        // The finally block runs whether BootloaderFullUpdate returns or throws, so the connection
        // is closed, handlers removed and the bootloader disposed either way, while an
        // UpdateException still reaches the caller.
        try
        {
            // Do the bootloader firmware update
            BootloaderFullUpdate();
        }
        finally
        {
            // Close the connection
            _Bootloader.Connection.Close();

            // Unsubscribe from the bootloaders events
            _Bootloader.ProgressChanged -= Bootloader_ProgressChanged;
            _Bootloader.Completed -= Bootloader_Completed;

            _Bootloader.Dispose();
        }
    }

    #endregion

    /// <summary>
    /// Order matters: connect, then erase the whole device, then download the hex file. Each step
    /// that returns false logs and throws UpdateException, so a failed erase, for example, means
    /// Download is never attempted. The stage message is raised before each step, so listeners see
    /// which stage was last entered when one fails.
    /// </summary>
    private void BootloaderFullUpdate()
    {
        // Connecting
        SetUpdateMessage("Connecting");
        if (_Bootloader.Connect() is false)
        {
            Log.Error("BlueNrg Updater. {name} failed to connect", Name);

            throw new UpdateException($"{Name} failed to connect");
        }

        // Erasing
        SetUpdateMessage("Erasing");
        if (_Bootloader.GlobalErase() is false)
        {
            Log.Error("BlueNrg Updater. {name} failed to erase", Name);

            throw new UpdateException($"{Name} failed to erase");
        }

        // Programming
        SetUpdateMessage("Programming");
        if (_Bootloader.Download(_File) is false)
        {
            Log.Error("BlueNrg Updater. {name} failed to download", Name);
            throw new UpdateException($"{Name} failed to download");
        }
    }

    private void SetUpdateMessage(string message)
    {
        // Raised synchronously on the updating thread; with no subscribers nothing happens.
        UpdateMessage?.Invoke(this, new UpdateMessageEventArgs(message));
    }

    private void Bootloader_ProgressChanged(object? sender, ProgressEventArgs e)
    {
        ProgressChanged?.Invoke(this, e);
    }

    private void Bootloader_Completed(object? sender, EventArgs e)
    {
        Completed?.Invoke(this, e);
    }

    public void Dispose()
    {
        _Bootloader.Dispose();
    }

    //
    // Static Methods
    //

    /// <summary>
    /// Enables or Disables the system power and visible light for the shutter
    /// </summary>
    /// <returns>The number of shutters where the state was toggled</returns>
    public static int ShutterMk3ToggleAll()
    {
        // Held for the whole scan and latch sequence, so a concurrent call waits until every
        // device here has been driven.
        lock (Lock)
        {
            // Counts matching shutters; if any native call throws, the exception leaves the method
            // and this count is never returned.
            var num = 0;
            //
            // Windows 
            //
            if (OperatingSystem.IsWindows())
            {
                var numDevices = 0;
                // A nonzero status from any CP210x call is turned into an exception by
                // Cp210XHandleReturn.
                Cp210XHandleReturn(CP210x_GetNumDevices(ref numDevices));

                for (var i = 0; i < numDevices; i++)
                {
                    // Open the device
                    var handle = IntPtr.Zero;
                    // A failing Open throws before the try, so no Close is attempted for that
                    // index and the remaining devices are skipped.
                    Cp210XHandleReturn(CP210x_Open(i, ref handle));
                    try
                    {
                        // Get the device description
                        var strProduct = new byte[256];
                        var len = new byte[256];
                        Cp210XHandleReturn(CP210x_GetDeviceProductString(handle, strProduct, len, true));

                        // Trim('\0') strips the unused tail of the 256-byte buffer so the exact,
                        // case-sensitive comparison below can match; other devices are opened,
                        // read and closed but not counted.
                        var decode = Encoding.ASCII.GetString(strProduct).Trim('\0');
                        if (decode is "Pellefen Shutter Mk3")
                        {
                            // The writes then go 10, 11, 01, 11, 10 on the two low bits: bit 0 is
                            // held low, both go high, bit 1 is held low, both go high, and the
                            // state ends as it started, with 100 ms between writes, about 400 ms
                            // per shutter.
                            num++;
                            // Write to the device
                            Cp210XHandleReturn(CP210xRT_WriteLatch(handle, 0b0000_0011, 0b0000_0010)); // Pulse
                            Thread.Sleep(100);
                            Cp210XHandleReturn(CP210xRT_WriteLatch(handle, 0b0000_0011, 0b0000_0011)); // and
                            Thread.Sleep(100);
                            Cp210XHandleReturn(CP210xRT_WriteLatch(handle, 0b0000_0011, 0b0000_0001)); // Pulse
                            Thread.Sleep(100);
                            Cp210XHandleReturn(CP210xRT_WriteLatch(handle, 0b0000_0011, 0b0000_0011)); // and
                            Thread.Sleep(100);
                            Cp210XHandleReturn(CP210xRT_WriteLatch(handle, 0b0000_0011, 0b0000_0010)); // the power latches back
                        }
                    }
                    finally
                    {
                        // Close the device
                        CP210x_Close(handle);
                    }
                }
            }
            //
            // Linux and friends
            //
            else
            {
                // The context is disposed in the finally after the devices it found have been
                // handled, even if a transfer throws.
                var ctx = new UsbContext();
                try
                {
                    // The finder matches by vendor and product ID only, so every device with these
                    // IDs is opened; the string descriptor check below narrows it to shutters.
                    var usbDeviceFinder = new UsbDeviceFinder(0x10c4, 0xea60);
                    foreach (var dev in ctx.FindAll(usbDeviceFinder))
                    {
                        dev.Open();
                        try
                        {
                            // Make sure we are working with a shutter
                            var desc = dev.GetStringDescriptor(2); 
                            // Exact match against string descriptor 2; devices with other text are
                            // closed without any transfer and not counted.
                            if (desc is "Pellefen Shutter Mk3")
                            {
                                num++;
                                // The high byte of each index field follows the same latch pattern
                                // as the Windows path, 02, 03, 01, 03, 02, sent as control
                                // transfers with 250 ms gaps, about 1.25 s per shutter;
                                // setupPacket1 and setupPacket2 are reused for the last two steps.
                                var setupPacket1 = new UsbSetupPacket(0x41, 0xFF,
                                    0x37E1, // value
                                    0x02FF, // latch
                                    0x08);
                                dev.ControlTransfer(setupPacket1); // Pulse
                                Thread.Sleep(250);

                                var setupPacket2 = new UsbSetupPacket(0x41, 0xFF,
                                    0x37E1, // value
                                    0x03FF, // latch
                                    0x08);
                                dev.ControlTransfer(setupPacket2); // then
                                Thread.Sleep(250);

                                var setupPacket3 = new UsbSetupPacket(0x41, 0xFF,
                                    0x37E1, // value
                                    0x01FF, // latch
                                    0x08);
                                dev.ControlTransfer(setupPacket3); // Pulse
                                Thread.Sleep(250);
                        
                                dev.ControlTransfer(setupPacket2); // then
                                Thread.Sleep(250);

                                dev.ControlTransfer(setupPacket1); // back to normal
                                Thread.Sleep(250);
                            }
                        }
                        finally
                        {
                            // Closed in finally so each opened device is released even when a
                            // control transfer throws.
                            dev.Close();
                        }
                    }
                }
                finally
                {
                    // Release the device
                    ctx.Dispose();
                }
            }

            return num;
        }
    }

    /// <summary>
    /// Resets the power state for the shutters
    /// </summary>
    public static int ShutterMk3ResetAll()
    {
        // Same lock as the toggle, so a reset never runs in the middle of a toggle sequence or the
        // reverse.
        lock (Lock)
        {
            var num = 0;
            //
            // Windows 
            //
            if (OperatingSystem.IsWindows())
            {
                var numDevices = 0;
                Cp210XHandleReturn(CP210x_GetNumDevices(ref numDevices));

                for (var i = 0; i < numDevices; i++)
                {
                    // Open the device
                    var handle = IntPtr.Zero;
                    Cp210XHandleReturn(CP210x_Open(i, ref handle));
                    try
                    {
                        // Get the device description
                        var strProduct = new byte[256];
                        var len = new byte[256];
                        Cp210XHandleReturn(CP210x_GetDeviceProductString(handle, strProduct, len, true));

                        var decode = Encoding.ASCII.GetString(strProduct).Trim('\0');
                        if (decode is "Pellefen Shutter Mk3")
                        {
                            // The writes go 10, 00, 10 on the two low bits: bit 0 stays low while
                            // bit 1 drops for 100 ms and returns, ending in the same state as the
                            // final toggle write.
                            num++;
                            // Write to the device
                            Cp210XHandleReturn(CP210xRT_WriteLatch(handle, 
                                0b0000_0011, // latch mask 
                                0b0000_0010)); // shutter fault, disconnect and reset
                            Thread.Sleep(100);
                            Cp210XHandleReturn(CP210xRT_WriteLatch(handle, 0b0000_0011, 0b0000_0000)); // pulse
                            Thread.Sleep(100);
                            Cp210XHandleReturn(CP210xRT_WriteLatch(handle, 0b0000_0011, 0b0000_0010)); // the power latches back
                        }
                    }
                    finally
                    {
                        // Close the device
                        CP210x_Close(handle);
                    }
                }
            }
            //
            // Linux and friends
            //
            else
            {
                var ctx = new UsbContext();
                try
                {
                    var usbDeviceFinder = new UsbDeviceFinder(0x10c4, 0xea60);
                    foreach (var dev in ctx.FindAll(usbDeviceFinder))
                    {
                        dev.Open();
                        try
                        {
                            // Make sure we are working with a shutter
                            var desc = dev.GetStringDescriptor(2); 
                            if (desc is "Pellefen Shutter Mk3")
                            {
                                num++;
                                // The index high byte follows 02, 00, 02 as on the Windows path,
                                // then a fourth transfer sends an index of 0x0000; the low byte is
                                // 02 for the first three, unlike the 0xFF used by the toggle.
                                var setupPacket1 = new UsbSetupPacket(0x41, 0xFF,
                                    0x37E1, // value
                                    0x0202, // latch
                                    0x08);
                                dev.ControlTransfer(setupPacket1); // pulse shutter fault, disconnect and reset
                                Thread.Sleep(250);

                                var setupPacket2 = new UsbSetupPacket(0x41, 0xFF,
                                    0x37E1, // value
                                    0x0002, // latch
                                    0x08);
                                dev.ControlTransfer(setupPacket2); // pulse
                                Thread.Sleep(250);

                                dev.ControlTransfer(setupPacket1); // then
                                Thread.Sleep(250);

                                var setupPacket3 = new UsbSetupPacket(0x41, 0xFF,
                                    0x37E1, // value
                                    0x0000, // latch
                                    0x08);
                                dev.ControlTransfer(setupPacket3); // back to normal
                            }
                        }
                        finally
                        {
                            dev.Close();
                        }
                    }
                }
                finally
                {
                    // Release the device
                    ctx.Dispose();
                }
            }

            return num;
        }
    }

    /// <summary>
    /// Any nonzero CP210x status becomes a plain Exception carrying the numeric code. Because it is
    /// thrown inside the per-device try, the finally still closes the handle before the exception
    /// leaves the method and the lock.
    /// </summary>
    private static void Cp210XHandleReturn(int status)
    {
        if (status is not 0)
        {
            throw new Exception($"CP210x Error: {status}");
        }
    }
}
