using PrivoNex.USB.Ports;

namespace PrivoNex.Update;

/// <summary>
/// An Intel HEX image.
/// </summary>
public class HexFile
{
    /// <summary>
    /// Creates the image from its Intel HEX lines (":" and the record in hex).
    /// </summary>
    /// <param name="lines">The lines, in file order.</param>
    public HexFile(IEnumerable<string> lines)
    {
        // Lines are not checked here; a malformed record fails only when GetCombinedLines parses
        // it.
        _Records = lines.Select(line => line.Trim().TrimStart(':')).ToList();
    }

    /// <summary>
    /// Gets the records in file order, in hex without the leading ":".
    /// </summary>
    internal List<string> Records => _Records;

    /// <summary>
    /// Joins consecutive data records into lines of at most <paramref name="max"/> bytes,
    /// following the extended address records.
    /// </summary>
    /// <param name="max">The most bytes in one line.</param>
    /// <returns>The lines in address order of the file.</returns>
    public List<HexLine> GetCombinedLines(int max)
    {
        List<HexLine> lines = new List<HexLine>();
        List<byte> code = new List<byte>();
        uint start = 0;
        uint upper = 0;
        foreach (string record in _Records)
        {
            // Record bytes are [0] data count, [1..2] big-endian address offset, [3] type, then
            // the data. The trailing checksum is not read.
            byte[] bytes = record.HexToByteArray();
            uint offset = (uint)((bytes[1] << 8) | bytes[2]);
            // Only type 00 (data) and type 04 (extended linear address) are handled; every other
            // type is skipped.
            switch (bytes[3])
            {
                case 0x00:
                    for (int i = 0; i < bytes[0]; i++)
                    {
                        uint address = upper + offset + (uint)i;
                        // The line is flushed when it is full or the next byte is not contiguous.
                        // With max 32, 16-byte records at 0x0000 and 0x0010 join into one line at
                        // 0x0000; a record at 0x0040 starts another.
                        if (code.Count == max || (code.Count > 0 && start + code.Count != address))
                        {
                            lines.Add(new HexLine(start, code.ToArray()));
                            code.Clear();
                        }
                        if (code.Count == 0)
                        {
                            start = address;
                        }
                        code.Add(bytes[4 + i]);
                    }
                    break;
                case 0x04:
                    // This sets the upper 16 bits of every later data address, e.g. data 0x0801
                    // gives 0x08010000.
                    upper = (uint)((bytes[4] << 8) | bytes[5]) << 16;
                    break;
            }
        }
        // Flush the last partial line.
        if (code.Count > 0)
        {
            lines.Add(new HexLine(start, code.ToArray()));
        }
        return (lines);
    }

    private readonly List<string> _Records;
}
