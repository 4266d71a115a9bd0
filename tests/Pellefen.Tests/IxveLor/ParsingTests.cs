/*
 * Checks the text helpers: how ResponseConverter reads acknowledge, error and argument answers,
 * the hex string extensions, and LinuxUsbInfo on a udevadm-style property listing.
 */
using System.Globalization;
using PrivoNex.USB.Ports;
using PrivoNex.USB.Ports.Linux;
using Xunit;

namespace Pellefen.Tests.IxveLor;

public class ParsingTests
{
    [Fact]
    public void ResponseConverterTellsAcknowledgeAndErrorCode()
    {
        var ack = new ResponseConverter("A");
        Assert.True(ack.IsAcknowledge);
        Assert.False(ack.IsError);
        // ErrorCode is -1 for any answer that is not an error.
        Assert.Equal(-1, ack.ErrorCode);

        var error = new ResponseConverter("E,3");
        Assert.False(error.IsAcknowledge);
        Assert.True(error.IsError);
        Assert.Equal(3, error.ErrorCode);

        var value = new ResponseConverter("1.5");
        Assert.False(value.IsAcknowledge);
        Assert.False(value.IsError);
    }

    [Fact]
    public void ResponseConverterReadsArgumentsInEnUsAndHex()
    {
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE, "12.5" read with the current culture would not give 12.5, so the assertions
        // below show that arguments are read in en-US.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var answer = new ResponseConverter("12.5 1 ff 0A1B XYZ");

            Assert.Equal(5, answer.Count);
            // GetNextArgument moves a cursor: 12.5 first, then "1" as true, then GetNextHex reads
            // "ff" as 255.
            Assert.Equal(12.5, answer.GetNextArgument<double>());
            Assert.True(answer.GetNextArgument<bool>());
            Assert.Equal(255u, answer.GetNextHex());
            // GetHex and GetHexArray take an index and leave the cursor alone; index 4 is "XYZ",
            // which is not hex.
            Assert.Equal(0x0A1Bu, answer.GetHex(3));
            Assert.Equal(new byte[] { 0x0A, 0x1B }, answer.GetHexArray(3));
            Assert.Throws<FormatException>(() => answer.GetHex(4));

            // A new response is read from its first argument again.
            answer.InputString = "7 8";
            Assert.Equal(7, answer.GetNextArgument<int>());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void HexConversionsRoundTripAndRefuseBadText()
    {
        Assert.Equal("00AB7F", new byte[] { 0x00, 0xAB, 0x7F }.ToHexString());
        Assert.Equal(new byte[] { 0x00, 0xAB, 0x7F }, "00ab7F".HexToByteArray());
        // Three characters cannot form whole bytes, and G is not a hex digit; both give
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => "ABC".HexToByteArray());
        Assert.Throws<ArgumentException>(() => "0G".HexToByteArray());
    }

    [Fact]
    public void LinuxUsbInfoReadsUdevadmOutput()
    {
        const string usb = """
            P: /devices/pci0000:00/0000:00:14.0/usb1/1-2/1-2:1.0/tty/ttyACM0
            M: ttyACM0
            R: 0
            U: tty
            N: ttyACM0
            L: 0
            S: serial/by-id/usb-PrivoNex_Pellefen_Rotation_Unit_0001-if00
            E: DEVPATH=/devices/pci0000:00/0000:00:14.0/usb1/1-2/1-2:1.0/tty/ttyACM0
            E: DEVNAME=/dev/ttyACM0
            E: MAJOR=166
            E: SUBSYSTEM=tty
            E: ID_BUS=usb
            E: ID_VENDOR_ID=3592
            E: ID_MODEL_ID=83e9
            E: ID_USB_MODEL=Pellefen_Rotation_Unit
            E: ID_USB_MODEL_ENC=Pellefen\x20Rotation\x20Unit
            E: DEVLINKS=/dev/serial/by-id/usb-PrivoNex_Pellefen_Rotation_Unit_0001-if00
            """;

        var info = new LinuxUsbInfo(usb);
        var port = info.GetUsbSerialPortInfo();

        Assert.Equal("ttyACM0", info.Name);
        Assert.NotNull(port);
        // The ids are read as hex: "3592" gives 0x3592 and "83e9" gives 0x83E9.
        Assert.Equal(0x3592, port.VendorId);
        Assert.Equal(0x83E9, port.ProductId);
        Assert.Equal("/dev/ttyACM0", port.PortName);
        // The expected description has plain spaces, not the underscores of ID_USB_MODEL.
        Assert.Equal("Pellefen Rotation Unit", port.Description);

        // A port that is not on USB (no ids) gives no port info.
        Assert.Null(new LinuxUsbInfo("N: ttyS0\nE: DEVNAME=/dev/ttyS0\nE: SUBSYSTEM=tty\n").GetUsbSerialPortInfo());
    }
}
