namespace PrivoNex.Update;

/// <summary>
/// A run of code bytes at one address.
/// </summary>
public class HexLine
{
    /// <summary>
    /// Creates the line.
    /// </summary>
    /// <param name="address">The address of the first byte.</param>
    /// <param name="code">The bytes.</param>
    public HexLine(uint address, byte[] code)
    {
        // This is the full address, including any extended upper 16 bits.
        Address = address;
        // The array is kept as passed, not copied.
        Code = code;
    }

    /// <summary>
    /// Gets the address of the first byte.
    /// </summary>
    public uint Address { get; }

    /// <summary>
    /// Gets the bytes.
    /// </summary>
    public byte[] Code { get; }
}
