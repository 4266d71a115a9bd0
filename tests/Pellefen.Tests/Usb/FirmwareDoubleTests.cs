/*
 * Lets tests run the dome driver without hardware. Writes on the OUT endpoint reach Receive, which
 * decodes the command, updates the stored settings and queues the answer. Reads on the IN endpoint
 * reach Send, which returns the oldest queued packet, so answers come back in the order their
 * commands were written.
 */
using System.Collections.Concurrent;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace Pellefen.Tests.Usb;

/// <summary>
/// The dome's USB side, answering as its firmware does: one packet per command on the IN endpoint
/// (status byte, echoed command and sub-command, payload), and after a StartScreenshot answer the 1024 bytes of the LCD.
/// </summary>
internal sealed class FirmwareDouble : IUsbDevice
{
    /// <summary>
    /// Command codes. The next line holds sub-commands, which are compared against command[1].
    /// </summary>
    private const byte DeviceInfo = 0, Developer = 1, Settings = 3;
    private const byte Dro = 0, StartScreenshot = 3;

    private readonly ConcurrentQueue<byte[]> _Packets = new();
    private readonly ConcurrentDictionary<byte, byte[]> _Settings = new();

    public byte[] DroPayload { get; set; } = new byte[49];
    public byte[] Screen { get; set; } = new byte[1024];
    /// <summary>The settings sub-command whose writes the firmware refuses (status 1).</summary>
    public byte RefusedSetting { get; set; } = 0xFF;
    /// <summary>The settings sub-command the firmware echoes wrongly.</summary>
    public byte MismatchedSetting { get; set; } = 0xFF;
    public volatile bool Unplugged;

    /// <summary>
    /// Throws KeyNotFoundException for a sub-command that was never written.
    /// </summary>
    public byte[] Setting(byte sub) => _Settings[sub];

    public void Open() { }
    public void Close() { }
    public void ClaimInterface(int interfaceID) { }
    public string GetStringDescriptor(byte descriptorIndex) => null;
    public int ControlTransfer(UsbSetupPacket setupPacket) => 0;
    public void Dispose() { }
    public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID) => new Reader(this);
    public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID) => new Writer(this);

    private Error Receive(byte[] command)
    {
        if (Unplugged)
        {
            return Error.NoDevice;
        }

        // A command needs at least two bytes; anything after them is its argument list.
        byte cmd = command[0], sub = command[1], status = 0;
        var args = command[2..];
        var payload = Array.Empty<byte>();
        if (cmd == DeviceInfo && sub == Dro)
        {
            payload = DroPayload;
        }
        else if (cmd == Settings && args.Length == 0)
        {
            // A settings command without arguments is a read: it answers with the stored bytes, or
            // eight zero bytes if none were written.
            payload = _Settings.GetValueOrDefault(sub, new byte[8]);
        }
        else if (cmd == Settings)
        {
            // With arguments it is a write, stored whole unless refused, in which case only the
            // status byte changes.
            if (sub == RefusedSetting) status = 1; else _Settings[sub] = args;
        }

        // For example, with MismatchedSetting set to 5, a settings command for sub 5 is echoed as
        // 6.
        var echoed = cmd == Settings && sub == MismatchedSetting ? (byte)(sub + 1) : sub;
        _Packets.Enqueue([status, cmd, echoed, .. payload]);
        if (cmd == Developer && sub == StartScreenshot)
        {
            _Packets.Enqueue(Screen);
        }
        return Error.Success;
    }

    private Error Send(byte[] buffer, out int length)
    {
        length = 0;
        if (Unplugged)
        {
            return Error.NoDevice;
        }
        // An empty queue reads as Timeout with length 0.
        if (!_Packets.TryDequeue(out var packet))
        {
            return Error.Timeout;
        }
        // The caller's buffer must hold the whole packet, or CopyTo throws.
        packet.CopyTo(buffer, 0);
        length = packet.Length;
        return Error.Success;
    }

    private sealed class Writer(FirmwareDouble firmware) : UsbEndpointWriter
    {
        public override Error Write(byte[] buffer, int timeout, out int transferLength)
        {
            // Every write reports all bytes as sent, even when Receive returns NoDevice.
            transferLength = buffer.Length;
            return firmware.Receive(buffer);
        }
    }

    private sealed class Reader(FirmwareDouble firmware) : UsbEndpointReader
    {
        public override Error Read(byte[] buffer, int timeout, out int transferLength) => firmware.Send(buffer, out transferLength);
    }
}
