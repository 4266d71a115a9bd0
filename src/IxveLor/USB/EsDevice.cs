using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;

namespace PrivoNex.USB;

/// <summary>
/// A USB device that takes a command on its bulk OUT endpoint and answers with one packet on its
/// bulk IN endpoint: the status byte, the echoed command and sub-command, then the payload.
/// </summary>
public class EsDevice : IUSBDevice
{
    /// <summary>
    /// Write reads one packet of this size, so an answer carries at most 63 bytes after the status
    /// byte.
    /// </summary>
    private const int PacketSize = 64;
    private const int ReconnectInterval = 1000;

    private readonly int _VendorId;
    private readonly int _ProductId;
    private IUsbDevice _Device;
    private UsbEndpointReader _Reader;
    private UsbEndpointWriter _Writer;
    private UsbContext? _Context;

    /// <summary>
    /// Occurs when the device has gone.
    /// </summary>
    public event EventHandler? DeviceUnplugged;
    /// <summary>
    /// Occurs when a device of the same ids is back and open again.
    /// </summary>
    public event EventHandler? DeviceReconnected;

    /// <summary>
    /// Opens the device and claims its interface.
    /// </summary>
    /// <param name="device">The USB device.</param>
    /// <param name="vendorId">Its vendor id, to find it again when it comes back.</param>
    /// <param name="productId">Its product id, to find it again when it comes back.</param>
    public EsDevice(IUsbDevice device, int vendorId, int productId)
    {
        _VendorId = vendorId;
        _ProductId = productId;
        Open(device);
    }

    #region IUSBDevice Members

    /// <summary>
    /// Gets and sets the timeout of a read from the IN endpoint.
    /// </summary>
    public uint InTimeoutMilliSeconds { get; set; } = 100;

    /// <summary>
    /// Gets and sets the timeout of a write to the OUT endpoint.
    /// </summary>
    public uint OutTimeoutMilliSeconds { get; set; } = 100;

    /// <summary>
    /// Gets and sets how long a caller waits for an answer.
    /// </summary>
    public uint ResponseTimeoutMilliSeconds { get; set; } = 500;

    /// <summary>
    /// Gets a value indicating if the device has gone and is being looked for.
    /// </summary>
    public bool Reconnecting { get; private set; }

    /// <summary>
    /// Sends the command's Data to the OUT endpoint, reads the answer packet and hands it to the command.
    /// </summary>
    public void Write(WriteInfo writeInfo)
    {
        // While the device is gone the command is dropped without an answer, and the caller's
        // AwaitResponse times out.
        if (Reconnecting)
        {
            return;
        }

        var error = _Writer.Write(writeInfo.Data.ToArray(), (int)OutTimeoutMilliSeconds, out _);
        if (error == Error.Success)
        {
            var packet = new byte[PacketSize];
            error = _Reader.Read(packet, (int)InTimeoutMilliSeconds, out var length);
            if (error == Error.Success && length > 0)
            {
                // Byte 0 is the status and the rest up to the length read is the data; e.g. length
                // 5 gives 4 data bytes. This also releases the command's waiter.
                writeInfo.SetResponse(new ReadInfo(packet[1..length], packet[0]));
            }
        }
        // Any failure of the write or the read is checked, but only NoDevice starts a reconnect.
        CheckUnplugged(error);
    }

    /// <summary>
    /// Reads from the IN endpoint into the buffer.
    /// </summary>
    /// <returns>The number of bytes read.</returns>
    public int BulkRead(byte[] buffer, int timeout)
    {
        if (Reconnecting)
        {
            return (0);
        }

        CheckUnplugged(_Reader.Read(buffer, timeout, out var length));
        return (length);
    }

    /// <summary>
    /// Drops whatever the IN endpoint still has queued.
    /// </summary>
    public void BulkReadFlush()
    {
        if (!Reconnecting)
        {
            _Reader.ReadFlush();
        }
    }

    #endregion

    #region Devices

    /// <summary>
    /// Opens every USB device with the ids.
    /// </summary>
    public static List<EsDevice> GetDevices(int vendorId, int productId)
    {
        var list = new List<EsDevice>();
        var context = new UsbContext();
        try
        {
            foreach (var device in context.FindAll(new UsbDeviceFinder(vendorId, productId)))
            {
                list.Add(new EsDevice(device, vendorId, productId));
            }
        }
        catch
        {
            // Disposing the context closes the devices it found
            context.Dispose();
            throw;
        }
        // When devices were found, the context stays alive, because disposing it would close them.
        if (list.Count == 0)
        {
            context.Dispose();
        }
        return (list);
    }

    /// <summary>
    /// Counts the USB devices with the ids.
    /// </summary>
    public static int GetDeviceCount(int vendorId, int productId)
    {
        using var context = new UsbContext();
        return (context.FindAll(new UsbDeviceFinder(vendorId, productId)).Count);
    }

    private void Open(IUsbDevice device)
    {
        _Device = device;
        _Device.Open();
        // Interface 0 is claimed before its endpoints are opened. Endpoint 1 serves both the IN
        // and the OUT direction.
        _Device.ClaimInterface(0);
        _Reader = _Device.OpenEndpointReader(ReadEndpointID.Ep01);
        _Writer = _Device.OpenEndpointWriter(WriteEndpointID.Ep01);
    }

    #endregion

    #region Reconnect

    private void CheckUnplugged(Error error)
    {
        if (error != Error.NoDevice || Reconnecting)
        {
            return;
        }

        // This is set before the event and the task. Calls from handlers and other threads then
        // return at once instead of touching the gone device, and a second NoDevice starts no
        // second task.
        Reconnecting = true;
        DeviceUnplugged?.Invoke(this, EventArgs.Empty);
        Task.Run(Reconnect);
    }

    private void Reconnect()
    {
        _Device.Close();
        // The context of the last reconnect was this device's alone (the first is shared by GetDevices' devices)
        _Context?.Dispose();
        // Reconnecting is only cleared below, so this loop runs until a device with the ids opens.
        while (Reconnecting)
        {
            Thread.Sleep(ReconnectInterval);
            var context = new UsbContext();
            try
            {
                // The first device with the ids is taken, which need not be the unit that left.
                var device = context.FindAll(new UsbDeviceFinder(_VendorId, _ProductId)).FirstOrDefault();
                if (device != null)
                {
                    // Open replaces the reader and writer before Reconnecting is cleared, so calls
                    // see the new device only once it is fully open.
                    Open(device);
                    _Context = context;
                    Reconnecting = false;
                    DeviceReconnected?.Invoke(this, EventArgs.Empty);
                    return;
                }
            }
            catch (UsbException)
            {
                // Not ready yet (still enumerating, or taken): look again
            }
            // A context that found nothing, or threw, is disposed before the next try. The one
            // kept is disposed at the next unplug.
            context.Dispose();
        }
    }

    #endregion
}
