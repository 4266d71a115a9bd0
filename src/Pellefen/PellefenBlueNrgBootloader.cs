/*
 * Flashes hex files to a device over an IBasicConnection using exchanges of a few command bytes,
 * where every exchange reads one reply byte and counts BTLE_ACK as success. FullUpdate runs
 * Connect, GlobalErase and Download in that order. Download flattens the files into lines and
 * passes each line to Write. Progress and Completed report how far the download has got, and the
 * instance disposes the connection when it is disposed.
 */
using PrivoNex.USB.Ports;
using PrivoNex.Update;
using Serilog;

namespace Pellefen;

public class PellefenBlueNrgBootloader(IBasicConnection connection) : IProgressEvent, IDisposable
{
    private IBasicConnection _Connection = connection;
    
    /// <summary>
    /// Set to true only by Connect and never cleared, so once a Connect call is acknowledged, later
    /// calls send nothing.
    /// </summary>
    private bool _Connected = false;
    
    /// <summary>
    /// Line count of the current Download, reset on every call; UpdateProgress divides
    /// _CurrentLines by it.
    /// </summary>
    private int _TotalLines = 0;
    
    private int _CurrentLines = 0;
    
    private double _Progress = 0;

    /// <summary>
    /// Fraction last passed to ProgressChanged; it is null before the first event, and the
    /// comparison reads null as 0.
    /// </summary>
    private double? _LastProgressSent = null;

    private const byte BTLE_ACK = 0x79;

    public event EventHandler<ProgressEventArgs>? ProgressChanged;
    public event EventHandler<EventArgs>? Completed;

    public double Progress
    {
        get
        {
            return _Progress;
        }
        protected set
        {
            _Progress = value;
            // Compares truncated whole percentages. With 0.123 last sent, 0.128 (12) raises
            // nothing and 0.13 (13) raises the event. A first value of 0 equals the null-as-0
            // baseline, so it raises no event.
            if ((int)(((_LastProgressSent != null) ? ((double)_LastProgressSent) : 0) * 100) != (int)(_Progress * 100))
            {
                ProgressChanged?.Invoke(this, new ProgressEventArgs(_Progress));
                _LastProgressSent = _Progress;
            }
        }
    }

    public IBasicConnection Connection
    {
        get { return _Connection; }
    }

    public bool Connect()
    {
        if (_Connected)
        {
            return true;
        }
        // Sends a single byte and succeeds only if the one reply byte is BTLE_ACK.
        byte[] bytes = new byte[] { 0x7F };
        byte[] response = WriteReadBytes(bytes, 1);
        _Connected = (response[0] == BTLE_ACK);

        return _Connected;
    }

    /// <summary>
    /// The command pair must be acknowledged before the fixed two-byte argument is sent. The
    /// argument's reply is read with ReadTimeout set to 2000, and the previous timeouts are put
    /// back afterwards.
    /// </summary>
    public bool GlobalErase()
    {
        bool eraseSuccess = false;
        byte[] eraseBytes = new byte[] { 0x43, 0xBC };
        byte[] eraseCodeBytes = new byte[] { 0xFF, 0x00 };
        byte[] response = WriteReadBytes(eraseBytes, 1);
        if (response[0] == BTLE_ACK)
        {
            int prevWriteTimeout = _Connection.WriteTimeout;
            int prevReadTimeout = _Connection.ReadTimeout;
            _Connection.WriteTimeout = prevWriteTimeout;
            _Connection.ReadTimeout = 2000;
            byte[] eraseCodeResponse = WriteReadBytes(eraseCodeBytes, 1);
            _Connection.WriteTimeout = prevWriteTimeout;
            _Connection.ReadTimeout = prevReadTimeout;
            eraseSuccess = (eraseCodeResponse[0] == BTLE_ACK);
        }

        return eraseSuccess;
    }

    public bool ErasePages(byte count)
    {
        if (count == 0)
        {
            return false;
        }

        bool eraseSuccess = false;
        byte[] eraseBytes = new byte[] { 0x43, 0xBC };
        // Number of pages - 1, the page numbers 0 to count - 1, then the XOR of all of them
        byte[] eraseCodeBytes = new byte[count + 2];
        // For count 3 the frame is 02 00 01 02 01: CalculateDataChecksum seeds with 3-1 = 2, and
        // 2^0^1^2 = 1.
        eraseCodeBytes[0] = (byte)(count - 1);
        for (int page = 0; page < count; page++)
        {
            eraseCodeBytes[page + 1] = (byte)page;
        }
        eraseCodeBytes[count + 1] = CalculateDataChecksum(eraseCodeBytes[1..(count + 1)]);
        // Uses the same command pair as GlobalErase; only the argument frame after the
        // acknowledgement differs.
        byte[] response = WriteReadBytes(eraseBytes, 1);
        if (response[0] == BTLE_ACK)
        {
            int prevWriteTimeout = _Connection.WriteTimeout;
            int prevReadTimeout = _Connection.ReadTimeout;
            _Connection.WriteTimeout = prevWriteTimeout;
            _Connection.ReadTimeout = 2000;
            byte[] eraseCodeResponse = WriteReadBytes(eraseCodeBytes, 1);
            _Connection.WriteTimeout = prevWriteTimeout;
            _Connection.ReadTimeout = prevReadTimeout;
            eraseSuccess = (eraseCodeResponse[0] == BTLE_ACK);
        }

        return eraseSuccess;
    }

    public bool ReadOutUnprotect()
    {
        bool success = false;
        int prevWriteTimeout = _Connection.WriteTimeout;
        int prevReadTimeout = _Connection.ReadTimeout;
        _Connection.WriteTimeout = prevWriteTimeout;
        _Connection.ReadTimeout = 2000;

        byte[] bytes = new byte[] { 0x92, 0x6D };
        byte[] firstResponse = WriteReadBytes(bytes, 1);
        // Sends the same pair twice, and each send needs its own acknowledgement. The second send
        // happens only if the first is acknowledged, and the timeouts are put back on both
        // outcomes.
        if (firstResponse[0] == BTLE_ACK && WriteReadBytes(bytes, 1)[0] == BTLE_ACK)
        {
            success = true;
        }

        _Connection.WriteTimeout = prevWriteTimeout;
        _Connection.ReadTimeout = prevReadTimeout;
        return success;
    }

    public bool ReadOutProtect()
    {
        bool success = false;
        int prevWriteTimeout = _Connection.WriteTimeout;
        int prevReadTimeout = _Connection.ReadTimeout;
        _Connection.WriteTimeout = prevWriteTimeout;
        _Connection.ReadTimeout = 2000;

        // Same two-acknowledgement exchange as ReadOutUnprotect, with a different command pair.
        byte[] bytes = new byte[] { 0x82, 0x7D };
        byte[] firstResponse = WriteReadBytes(bytes, 1);
        if (firstResponse[0] == BTLE_ACK && WriteReadBytes(bytes, 1)[0] == BTLE_ACK)
        {
            success = true;
        }

        _Connection.WriteTimeout = prevWriteTimeout;
        _Connection.ReadTimeout = prevReadTimeout;

        return success;
    }

    /// <summary>
    /// Three stages, each acknowledged, and any other reply ends the write. First the command pair,
    /// then the address big-endian with its XOR checksum, then a length byte, the data and its
    /// checksum. For address 0x08001000 the second frame is 08 00 10 00 18.
    /// </summary>
    public bool Write(uint address, byte[] data)
    {
        bool writeSuccess = false;
        byte addrChecksum;
        byte dataChecksum;
        List<byte> bytes = new List<byte>();

        addrChecksum = CalculateUInt32Checksum(address);
        dataChecksum = CalculateDataChecksum(data);
        int prevWriteTimeout = _Connection.WriteTimeout;
        int prevReadTimeout = _Connection.ReadTimeout;
        _Connection.WriteTimeout = prevWriteTimeout;
        _Connection.ReadTimeout = 2000;
        
        byte[] startWriteBytes = new byte[] { 0x31, 0xCE };
        byte[] response = WriteReadBytes(startWriteBytes, 1);
        if (response[0] == BTLE_ACK)
        {
            bytes.Add((byte)((address >> 24) & 0xFF));
            bytes.Add((byte)((address >> 16) & 0xFF));
            bytes.Add((byte)((address >> 8) & 0xFF));
            bytes.Add((byte)(address & 0xFF));
            bytes.Add(addrChecksum);
            response = WriteReadBytes(bytes.ToArray(), 1);
            if (response[0] == BTLE_ACK)
            {
                bytes.Clear();
                // Sent as Length-1, so a 256-byte block sends 0xFF; the byte cast keeps only the
                // low eight bits.
                bytes.Add((byte)(data.Length - 1));
                for (int i = 0; i < data.Length; i++)
                {
                    bytes.Add(data[i]);
                }
                bytes.Add(dataChecksum);
                response = WriteReadBytes(bytes.ToArray(), 1);
                if (response[0] == BTLE_ACK)
                {
                    writeSuccess = true;
                }
            }
        }

        _Connection.WriteTimeout = prevWriteTimeout;
        _Connection.ReadTimeout = prevReadTimeout;
        return writeSuccess;
    }

    public bool Download(HexFile file)
    {
        return Download(new HexFile[] { file });
    }

    /// <summary>
    /// Lines are sent in file order. A line gets a second Write attempt before the download stops,
    /// and Completed is raised whether or not every line succeeded.
    /// </summary>
    public bool Download(IEnumerable<HexFile> files)
    {
        bool writeSuccess = true;

        List<HexLine> lines = new List<HexLine>();
        foreach (HexFile file in files)
        {
            lines.AddRange(file.GetCombinedLines(256));
        }
        _TotalLines = lines.Count;
        _CurrentLines = 0;
        // With no lines, _TotalLines is 0, and UpdateProgress divides 0.0 by 0, which gives NaN.
        UpdateProgress();
        foreach (HexLine line in lines)
        {
            if (!Write(line.Address, line.Code) && !Write(line.Address, line.Code))
            {
                writeSuccess = false;
                break;
            }
            UpdateProgress(1);
        }
        Completed?.Invoke(this, EventArgs.Empty);

        return writeSuccess;
    }

    /// <summary>
    /// Stops at the first failing step, so a refused erase leaves Download unstarted and Completed
    /// unraised.
    /// </summary>
    public bool FullUpdate(HexFile file)
    {
        if (!Connect())
        {
            return false;
        }
        if (!GlobalErase())
        {
            return false;
        }
        if (!Download(file))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Performs an XOR of each byte in an unsigned 32-bit integer
    /// </summary>
    /// <param name="value">Value to perform XOR checksum on</param>
    private byte CalculateUInt32Checksum(uint value)
    {
        byte[] bytes = new byte[]
        {
            (byte)((value >> 24) & 0xFF),
            (byte)((value >> 16) & 0xFF),
            (byte)((value >> 8) & 0xFF),
            (byte)(value & 0xFF),
        };
        // For 0x08001000: 0x08 ^ 0x00 ^ 0x10 ^ 0x00 = 0x18.
        return (byte)(bytes[0] ^ bytes[1] ^ bytes[2] ^ bytes[3]);
    }

    private byte CalculateDataChecksum(byte[] data)
    {
        // The seed Length-1 matches the length byte that Write sends. Data {0x01, 0x02} gives 1 ^
        // 1 ^ 2 = 0x02.
        byte checksum = (byte)(data.Length - 1);
        for (uint i = 0; i < data.Length; i++)
        {
            checksum ^= data[i];
        }
        return checksum;
    }

    /// <summary>
    /// Writes the whole buffer, then reads readCount bytes into a new array. Every caller passes 1
    /// and checks index 0.
    /// </summary>
    private byte[] WriteReadBytes(byte[] data, int readCount)
    {
        _Connection.WriteBytes(data, 0, data.Length);
        byte[] response = new byte[readCount];
        _Connection.ReadBytes(response, 0, response.Length);
        return response;
    }

    /// <summary>
    /// Called with 0 to publish the starting value and with 1 after each written line.
    /// </summary>
    private void UpdateProgress(int increment = 0)
    {
        _CurrentLines += increment;
        Progress = (double)_CurrentLines / _TotalLines;
    }

    /// <summary>
    /// Disposes the connection passed to the constructor, so it cannot be reused after this.
    /// </summary>
    public void Dispose()
    {
        _Connection.Dispose();
    }
}
