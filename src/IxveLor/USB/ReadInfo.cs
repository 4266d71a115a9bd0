using System.Buffers.Binary;

namespace PrivoNex.USB;

/// <summary>
/// Holds the answer of a USB device to a command and reads its values in order (little-endian).
/// </summary>
public class ReadInfo
{
    /// <summary>
    /// Each GetNext call advances this by the size it read, so values must be read in the order the
    /// device sent them.
    /// </summary>
    private int _ReadIndex;

    /// <summary>
    /// Creates the answer.
    /// </summary>
    /// <param name="data">The answer's bytes: the echoed command and sub-command, then the payload.</param>
    /// <param name="status">The answer's status; 0 when the device accepted the command.</param>
    public ReadInfo(byte[] data, int status)
    {
        Data = data;
        Status = status;
    }

    /// <summary>
    /// Gets the answer's bytes.
    /// </summary>
    public byte[] Data { get; }

    /// <summary>
    /// Gets the answer's status; 0 when the device accepted the command.
    /// </summary>
    public int Status { get; }

    /// <summary>
    /// Starts reading again from the first byte.
    /// </summary>
    public void ResetReadIndex()
    {
        _ReadIndex = 0;
    }

    /// <summary>
    /// Reads the next byte.
    /// </summary>
    public byte GetNextByte()
    {
        // Data starts with the echoed command and sub-command, so the payload begins after two
        // bytes.
        var value = Data[_ReadIndex];
        _ReadIndex += 1;
        return (value);
    }

    /// <summary>
    /// Reads the next two bytes as an unsigned 16-bit number.
    /// </summary>
    public ushort GetNextUInt16()
    {
        // Bytes 0x34 0x12 read as 0x1234. Past the end this throws ArgumentOutOfRangeException,
        // and the index does not move.
        var value = BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan(_ReadIndex));
        _ReadIndex += 2;
        return (value);
    }

    /// <summary>
    /// Reads the next four bytes as a signed 32-bit number.
    /// </summary>
    public int GetNextInt32()
    {
        var value = BinaryPrimitives.ReadInt32LittleEndian(Data.AsSpan(_ReadIndex));
        _ReadIndex += 4;
        return (value);
    }

    /// <summary>
    /// Reads the next eight bytes as an IEEE 754 double.
    /// </summary>
    public double GetNextDouble()
    {
        var value = BinaryPrimitives.ReadDoubleLittleEndian(Data.AsSpan(_ReadIndex));
        _ReadIndex += 8;
        return (value);
    }

    /// <summary>
    /// Reads all the bytes not read yet.
    /// </summary>
    public byte[] GetRemainingData()
    {
        // At the end this returns an empty array rather than throwing.
        var value = Data[_ReadIndex..];
        _ReadIndex = Data.Length;
        return (value);
    }
}
