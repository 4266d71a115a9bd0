/*
 * Fakes the two kinds of bootloader an UpdateManager drives. LineLoader answers each text line,
 * while BlueNrgLoader follows a byte protocol as a small state machine and records what it writes
 * in a flash map. Both add their name to a shared list the first time they are used, so the tests
 * can check the order in which the manager works through its updaters. They also check the lines
 * and bytes sent, progress, disposal, and the exceptions raised on refusal or silence.
 */
using Pellefen.Tests.IxveLor;
using PrivoNex.Update;
using Xunit;

namespace Pellefen.Tests.Update;

/// <summary>The line loader of the serial devices: "A" to each line, or the given answer to line number FailAt.</summary>
public class LineLoader : FakeConnection
{
    /// <summary>
    /// The base gets no answer function; Answer is set just below, before any line can be sent.
    /// </summary>
    public LineLoader(string name, List<string> used) : base(null!, name)
    {
        Answer = line =>
        {
            if (!used.Contains(name)) used.Add(name);
            // Lines already holds the current line, so Lines.Length - 1 is its zero-based index,
            // which is compared with FailAt.
            if (Lines.Length - 1 != FailAt)
                return "A";
            if (FailAnswer == "timeout")
                throw new TimeoutException();
            return FailAnswer;
        };
    }

    public int FailAt { get; set; } = -1;
    public string FailAnswer { get; set; }
}

/// <summary>The BlueNRG bootloader: connect, erase, then write command, address + XOR, length-1 + data + XOR.</summary>
public class BlueNrgLoader(string name, List<string> used) : FakeConnection(_ => throw new NotSupportedException(), name)
{
    private string _Step = "command";
    private uint _Address;
    private byte _Answer;
    public List<byte[]> Received { get; } = new List<byte[]>();
    public SortedDictionary<uint, byte> Flash { get; } = new SortedDictionary<uint, byte>();
    public bool RefuseErase { get; set; }

    public override void WriteBytes(byte[] data, int offset, int count)
    {
        if (!used.Contains(name)) used.Add(name);
        byte[] b = data.Skip(offset).Take(count).ToArray();
        Received.Add(b);
        // XOR of every byte but the last, which is compared with the last as its checksum.
        byte xor = b.SkipLast(1).Aggregate((byte)0, (x, y) => (byte)(x ^ y));
        // 0x79 accepts and 0x1F refuses; each write sets the byte that the next ReadBytes returns.
        _Answer = 0x79;
        switch (_Step)
        {
            case "address":
                // Four big-endian address bytes, then their XOR in b[4].
                _Address = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
                _Answer = xor == b[4] ? (byte)0x79 : (byte)0x1F;
                _Step = "data";
                break;
            case "data":
                // b[0] is the count minus one, so b[0] + 1 data bytes follow; the whole block adds
                // the count byte and the checksum, hence b[0] + 3.
                for (int i = 0; i <= b[0]; i++)
                    Flash[_Address + (uint)i] = b[i + 1];
                _Answer = xor == b[^1] && b.Length == b[0] + 3 ? (byte)0x79 : (byte)0x1F;
                _Step = "command";
                break;
            case "erase":
                // The bytes after the erase command are not checked.
                _Answer = RefuseErase ? (byte)0x1F : (byte)0x79;
                _Step = "command";
                break;
            default:
                if (b.SequenceEqual(new byte[] { 0x31, 0xCE }))
                    _Step = "address";
                else if (b.SequenceEqual(new byte[] { 0x43, 0xBC }))
                    _Step = "erase";
                else if (!b.SequenceEqual(new byte[] { 0x7F }))
                    _Answer = 0x1F;
                break;
        }
    }

    /// <summary>
    /// Every read returns the single answer byte from the last write.
    /// </summary>
    public override void ReadBytes(byte[] data, int offset, int count) => data[offset] = _Answer;
}

public class UpdateManagerTests
{
    [Fact]
    public void UpdatesSerialAndBlueNrgDevicesInPriorityOrder()
    {
        EsUpdateFileCollection files = UpdateFileTests.EmbeddedFiles();
        List<string> used = new List<string>();
        LineLoader mk1 = new LineLoader("mk1", used);
        LineLoader loader = new LineLoader("loader", used);
        BlueNrgLoader shutter = new BlueNrgLoader("shutter", used);
        UpdateManager manager = new UpdateManager();
        manager.Add(new BasicUpdater(mk1, files.GetFile("PellefenRotation").GetHexFile(UpdateFileTests.DeviceId), new UpdateConfiguration()));
        manager.Add(new BasicUpdater(loader, files.GetFile("RotationII").GetHexFile(UpdateFileTests.DeviceId), new UpdateConfiguration { Loader = true }));
        // Priority -1 puts the shutter first in the order of use, ahead of the two line loaders
        // added before it.
        manager.Add(new BlueNrgUpdater(shutter, files.GetFile("ShutterMk3").GetHexFile(UpdateFileTests.DeviceId)) { Priority = -1 });
        int started = 0;
        List<double> progress = new List<double>();
        manager.UpdateStarted += (s, e) => started++;
        manager.ProgressChanged += (s, e) => progress.Add(e.Progress);

        manager.Update();
        manager.Dispose();

        Assert.Equal(1, started);
        Assert.Equal(new[] { "shutter", "mk1", "loader" }, used);
        // The blank image is an extended address of 0x0800, then 32 0xFF bytes in two records at
        // 0x0000 and 0x0010, then the end record.
        string[] records = { ":020000040800F2", ":10000000FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF00", ":10001000FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF0", ":00000001FF" };
        // Without Loader set, the updater sends PROG before the records; with Loader set, the
        // records go out alone.
        Assert.Equal(records.Prepend("PROG"), mk1.Lines);
        Assert.Equal(records, loader.Lines);
        // Address 0x10040000 goes out as 10 04 00 00, followed by its XOR 0x10 ^ 0x04 = 0x14.
        Assert.Equal(new byte[][] { [0x7F], [0x43, 0xBC], [0xFF, 0x00], [0x31, 0xCE], [0x10, 0x04, 0x00, 0x00, 0x14] }, shutter.Received.Take(5));
        // The BlueNRG image lands at 0x10040000, not at the hex file's 0x08000000.
        Assert.Equal(Enumerable.Range(0, 32).Select(i => 0x10040000u + (uint)i), shutter.Flash.Keys);
        Assert.All(shutter.Flash.Values, b => Assert.Equal(0xFF, b));
        Assert.Equal(progress.Order(), progress);
        Assert.Equal(1.0, progress[^1], 6);
        Assert.True(mk1.Disposed && loader.Disposed && shutter.Disposed);
    }

    [Fact]
    public void BlueNrgLoaderThatRefusesTheErase_EndsInUpdateException_AndItsConnectionIsReleased()
    {
        BlueNrgLoader shutter = new BlueNrgLoader("ttyUSB3", new List<string>()) { RefuseErase = true };
        UpdateManager manager = new UpdateManager();
        manager.Add(new BlueNrgUpdater(shutter, UpdateFileTests.EmbeddedFiles().GetFile("ShutterMk3").GetHexFile(UpdateFileTests.DeviceId)));

        UpdateException error = Assert.Throws<UpdateException>(manager.Update);

        Assert.Contains("ttyUSB3", error.Message);
        Assert.True(shutter.Disposed);
    }

    [Fact]
    public void ErasePagesSendsThePageNumbersAndTheirChecksum()
    {
        BlueNrgLoader shutter = new BlueNrgLoader("shutter", new List<string>());

        Assert.True(new PellefenBlueNrgBootloader(shutter).ErasePages(3));

        // Three pages are sent as count minus one (2), pages 0, 1 and 2, then their XOR 0x02 ^
        // 0x00 ^ 0x01 ^ 0x02 = 0x01.
        Assert.Equal(new byte[][] { [0x43, 0xBC], [0x02, 0x00, 0x01, 0x02, 0x01] }, shutter.Received);
    }

    [Theory]
    [InlineData(2, "E,12", "12")]
    [InlineData(2, "?", "?")]
    [InlineData(3, "timeout", "did not answer")]
    public void ErrorAnswerOrTimeoutEndsInUpdateException(int failAt, string answer, string expected)
    {
        LineLoader device = new LineLoader("ttyACM7", new List<string>()) { FailAt = failAt, FailAnswer = answer };
        BasicUpdater updater = new BasicUpdater(device, UpdateFileTests.EmbeddedFiles().GetFile("MKIIShutter").GetHexFile(UpdateFileTests.DeviceId), new UpdateConfiguration());
        bool completed = false;
        updater.Completed += (s, e) => completed = true;
        UpdateManager manager = new UpdateManager();
        manager.Add(updater);

        UpdateException error = Assert.Throws<UpdateException>(manager.Update);

        Assert.Contains("ttyACM7", error.Message);
        Assert.Contains(expected, error.Message);
        // Nothing is sent after the failing line. With MKIIShutter and no Loader, index 3 is the
        // second data record, after PROG and the extended address.
        Assert.Equal(failAt + 1, device.Lines.Length);
        Assert.False(completed);
    }
}
