/*
 * Loads the four embedded .esupdate files and checks which versions they are offered to and how
 * device ids are handled. It also checks how HexFile.GetCombinedLines merges Intel HEX records
 * across an extended address.
 */
using PrivoNex.Update;
using Xunit;

namespace Pellefen.Tests.Update;

public class UpdateFileTests
{
    internal const string DeviceId = "UPDATE_KEY_PLACEHOLDER";

    /// <summary>The four update files embedded in the program, loaded as GlobalDevices loads them.</summary>
    internal static EsUpdateFileCollection EmbeddedFiles()
    {
        EsUpdateFileCollection files = new EsUpdateFileCollection();
        foreach (string name in new[] { "PellefenRotation", "RotationII", "MKIIShutter", "ShutterMk3" })
        {
            // Resource names carry the assembly's "Pellefen." prefix and the .esupdate extension.
            files.Add(typeof(Pellefen.App).Assembly.GetManifestResourceStream($"Pellefen.{name}.esupdate"));
        }
        return files;
    }

    [Fact]
    public void GetCombinedLinesJoinsAcrossAnExtendedAddressUpToMax()
    {
        // The 04 records set the upper address to 0x0800 and then 0x0801. Sixteen bytes at
        // 0x0800FFF0 run straight on into sixteen at 0x08010000, while the two bytes at 0x08010020
        // leave a gap.
        HexFile hex = new HexFile(new[]
        {
            ":020000040800F2",
            ":10FFF000000102030405060708090A0B0C0D0E0F89",
            ":020000040801F1",
            ":10000000101112131415161718191A1B1C1D1E1F78",
            ":02002000AABB79",
            ":00000001FF",
        });
        byte[] run = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();

        List<HexLine> whole = hex.GetCombinedLines(256);
        Assert.Equal(new uint[] { 0x0800FFF0, 0x08010020 }, whole.Select(l => l.Address));
        Assert.Equal(run, whole[0].Code);
        Assert.Equal(new byte[] { 0xAA, 0xBB }, whole[1].Code);

        List<HexLine> split = hex.GetCombinedLines(20);
        // With at most 20 bytes a line, the run of 32 splits after 0x08010003: 20 bytes, then 12
        // from 0x08010004.
        Assert.Equal(new uint[] { 0x0800FFF0, 0x08010004, 0x08010020 }, split.Select(l => l.Address));
        Assert.Equal(run, split[0].Code.Concat(split[1].Code));
    }

    [Theory]
    [InlineData("PellefenRotation")]
    [InlineData("RotationII")]
    [InlineData("MKIIShutter")]
    [InlineData("ShutterMk3")]
    public void EmbeddedFileIsABlankImageAtVersion1(string name)
    {
        EsUpdateFileCollection files = EmbeddedFiles();

        Assert.True(files.NeedsUpdating(name, new Version("0.9")));
        // Version 1.0 or newer needs nothing, and 1.04 compares above 1.0.
        Assert.False(files.NeedsUpdating(name, new Version("1.0")));
        Assert.False(files.NeedsUpdating(name, new Version("1.04")));
        HexLine line = Assert.Single(files.GetFile(name).GetHexFile(DeviceId).GetCombinedLines(256));
        Assert.Equal(Enumerable.Repeat((byte)0xFF, 32), line.Code);
    }

    [Fact]
    public void UnknownNameOrDeviceIdIsNotOffered()
    {
        EsUpdateFileCollection files = EmbeddedFiles();

        // An unknown name gives false rather than an exception.
        Assert.False(files.NeedsUpdating("Unknown", new Version("0.1")));
        UpdateException error = Assert.Throws<UpdateException>(() => files.GetFile("RotationII").GetHexFile("OTHER"));
        Assert.Contains("OTHER", error.Message);
    }
}
