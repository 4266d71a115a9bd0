using System;
using System.IO.Ports;
using System.Linq;

namespace PrivoNex.USB.Ports;

/// <summary>
/// Represents a basic connection that wraps a serial port and adds synchronization and event handling.
/// </summary>
public class SerialBasicConnection : IBasicConnection
{
    /// <summary>
    /// Occurs when data is sent or received over the connection.
    /// </summary>
    public event EventHandler<ConnectionDataEventArgs>? ConnectionData;

    /// <summary>
    ///  Creates a connection from the passed port.
    /// </summary>
    /// <param name="portName">The SerialPort to wrap.</param>
    public SerialBasicConnection(string portName)
    {
        _Disposed = false;
        _Lock = new Object();
        // 9600 baud with the default 8 data bits, no parity and one stop bit. Lines end in a
        // carriage return only, and a read gives up after 300 ms with TimeoutException.
        _Port = new SerialPort(portName)
        {
            BaudRate = 9600,
            Parity = Parity.None,
            StopBits = StopBits.One,
            NewLine = "\r",
            ReadTimeout = 300,
            WriteTimeout = 200
        };
        // The port is open when the constructor returns, and the constructor throws if it cannot
        // be opened.
        _Port.Open();
    }

    /// <summary>
    ///  Creates a connection from the passed port.
    /// </summary>
    /// <param name="port">The SerialPort to wrap.</param>
    public SerialBasicConnection(SerialPort port)
    {
        _Disposed = false;
        _Lock = new object();
        _Port = port;
        // A port the caller already opened is used with its own settings untouched.
        if (!_Port.IsOpen)
        {
            _Port.Open();
        }
    }

    #region IBasicConnection Members

    /// <summary>
    /// Gets the name of the connection.
    /// </summary>
    public string ConnectionName => _Port.PortName;

    /// <summary>
    /// Gets or sets the read timeout.
    /// </summary>
    public int ReadTimeout
    {
        get => _Port.ReadTimeout;
        set => _Port.ReadTimeout = value;
    }

    /// <summary>
    /// Gets or sets the write timeout.
    /// </summary>
    public int WriteTimeout
    {
        get => _Port.WriteTimeout;
        set => _Port.WriteTimeout = value;
    }

    /// <summary>
    /// Gets or sets the stop bits.
    /// </summary>
    public StopBits StopBits
    {
        get => _Port.StopBits;
        set => _Port.StopBits = value;
    }

    /// <summary>
    /// Gets or sets the Parity.
    /// </summary>
    public Parity Parity
    {
        get => _Port.Parity;
        set => _Port.Parity = value;
    }

    /// <summary>
    /// Gets or sets the NewLine used to end communications.
    /// </summary>
    public string NewLine
    {
        get => _Port.NewLine;
        set => _Port.NewLine = value;
    }

    /// <summary>
    /// Gets the number of bytes to read
    /// </summary>
    public uint BytesToRead
    {
        get
        {
            // BytesToRead is an int; a negative value is reported as 0 instead of wrapping to a
            // huge uint.
            if (_Port.BytesToRead < 0) { return (0); }
            return ((uint)_Port.BytesToRead);
        }
    }

    /// <summary>
    /// Gets a value indicating if the port is open.
    /// </summary>
    public bool IsOpen => _Port.IsOpen;

    public UsbSerialPortInfo? PortInfo {get;set;}

    /// <summary>
    /// Tries to open the port. 
    /// </summary>
    /// <returns>True if success, otherwise false.</returns>
    public bool TryOpen()
    {
        try
        {
            // SerialPort.Open throws on a port that is already open, so TryOpen returns false
            // there too.
            _Port.Open();
            return (true);
        }
        catch (Exception)
        {
            return (false);
        }
    }

    /// <summary>
    /// Closes the port.
    /// </summary>
    public void Close()
    {
        _Port.Close();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Closes the port *if open* and disposes the base stream.
    /// </summary>
    /// <param name="disposing">True if dispoing.</param>
    protected virtual void Dispose(bool disposing)
    {
        // Calls after the port has been disposed do nothing.
        if (_Disposed)
        {
            return;
        }

        if (disposing)
        {
            if (_Port is not null)
            {
                try
                {
                    _Port.Dispose();
                }
                catch (Exception) { } // ignored since few things we can really do here. 
            }
            _Disposed = true;
        }
    }

    /// <summary>
    /// Changes the baudrate of the connection
    /// </summary>
    /// <param name="baudRate">New baudrate of the connection</param>
    public void ChangeBaudRate(int baudRate)
    {
        // The new rate is applied with a close and reopen. The port is open afterwards even if it
        // was closed before the call.
        if (_Port.IsOpen)
        {
            _Port.Close();
        }

        _Port.BaudRate = baudRate;

        _Port.Open();
    }

    /// <summary>
    /// Sets the read and write timeout for the connection
    /// </summary>
    /// <param name="readTimeout">The read timeout period in milliseconds</param>
    /// <param name="writeTimeout">The write timeout period in milliseconds</param>
    public void SetTimeouts(int readTimeout, int writeTimeout)
    {
        _Port.ReadTimeout = readTimeout;
        _Port.WriteTimeout = writeTimeout;
    }

    /// <summary>
    /// Clears any old data out of the input and output buffers.
    /// </summary>
    public void ClearBuffers()
    {
        _Port.DiscardInBuffer();
        _Port.DiscardOutBuffer();
    }

    /// <summary>
    /// Reads a line (terminated by NewLine) from the connection
    /// </summary>
    /// <returns>The string read from the connection</returns>
    public string ReadLine()
    {
        lock (_Lock)
        {
            // The lock keeps this read from taking the answer meant for a SendLineGetLine on
            // another thread.
            var response = _Port.ReadLine();
            // Handlers run while the lock is held, so a slow handler delays every other caller of
            // this connection.
            ConnectionData?.Invoke(this, new ConnectionDataEventArgs(null, response));
            return (response);
        }
    }

    /// <summary>
    /// Sends a line to the connection. 
    /// </summary>
    public void WriteLine(string line)
    {
        SendLine(line);
    }

    /// <summary>
    /// Sends a line to the connection. 
    /// </summary>
    public void SendLine(string line)
    {
        lock (_Lock)
        {
            _Port.WriteLine(line);
            ConnectionData?.Invoke(this, new ConnectionDataEventArgs(line, null));
        }
        return;
    }

    /// <summary>
    /// Sends a command and returns the response as a line.
    /// </summary>
    /// <param name="line">The command to send.</param>
    /// <returns>The response.</returns>
    public string SendLineGetLine(string line)
    {
        lock (_Lock)
        {
            // Command and answer share one lock, so no other caller's line can come between them.
            // If ReadLine times out, the command has still been sent and no event is raised.
            _Port.WriteLine(line);
            var response = _Port.ReadLine();
            ConnectionData?.Invoke(this, new ConnectionDataEventArgs(line, response));
            return (response);
        }
    }

    /// <summary>
    /// Writes a number of bytes from a byte array to the serial port using data from a buffer.
    /// </summary>
    /// <param name="data">The byte array that contains the data to write to the port.</param>
    /// <param name="offset">The zero-based byte offset in the buffer parameter at which to begin copying bytes to the port.</param>
    /// <param name="count">The number of bytes to write.</param>
    public void WriteBytes(byte[] data, int offset, int count)
    {
        if (data is null || data.Length == 0)
        {
            throw new ArgumentNullException(nameof(data), "cannot be null");
        }
        if (data.Length == 0)
        {
            throw new ArgumentException("must have length greater than 0", nameof(data));
        }
        // For example, 10 bytes with offset 4 allow a count of at most 6.
        if (offset + count > (data.Length))
        {
            throw new ArgumentException("end index of the write is past the end of the data array");
        }

        lock (_Lock)
        {
            _Port.Write(data, offset, count);
        }
    }

    /// <summary>
    /// Writes a number of bytes to the serial port using data from a buffer.
    /// </summary>
    /// <param name="data">The byte array that contains the data to write to the port.</param>
    public void WriteBytes(byte[] data)
    {
        if (data is null || data.Length == 0)
        {
            throw new ArgumentNullException(nameof(data), "cannot be null");
        }
        if (data.Length == 0)
        {
            throw new ArgumentException("must have length greater than 0", nameof(data));
        }
        lock (_Lock)
        {
            _Port.Write(data, 0, data.Length);
        }
    }

    /// <summary>
    /// Reads a number of bytes from the SerialPort input buffer and writes those bytes into a byte array at the specified offset.
    /// </summary>
    /// <param name="data">The byte array to write the input to.</param>
    /// <param name="offset">The zero-based byte offset in the array at which to begin writing.</param>
    /// <param name="count">The number of bytes to read into the byte array.</param>
    public void ReadBytes(byte[] data, int offset, int count)
    {
        if (data is null || data.Length == 0)
        {
            throw new ArgumentNullException(nameof(data), "cannot be null");
        }
        if (data.Length == 0)
        {
            throw new ArgumentException("must have length greater than 0", nameof(data));
        }
        if (offset + count > (data.Length))
        {
            throw new ArgumentException("end index of the read is past the end of the data array");
        }
        lock (_Lock)
        {
            // Read returns what has arrived so far, and throws TimeoutException when nothing more comes
            for (int read = 0; read < count;)
            {
                // When the TimeoutException escapes, the bytes read so far stay in data.
                read += _Port.Read(data, offset + read, count - read);
            }
        }
    }

    /// <summary>
    /// Reads from the SerialPort input buffer and writes those bytes to a byte array.
    /// </summary>
    /// <param name="data">The byte array to write the input to.</param>
    public void ReadBytes(byte[] data)
    {
        if (data is null || data.Length == 0)
        {
            throw new ArgumentNullException(nameof(data), "cannot be null");
        }
        if (data.Length == 0)
        {
            throw new ArgumentException("must have length greater than 0", nameof(data));
        }
        lock (_Lock)
        {
            for (int read = 0; read < data.Length;)
            {
                // Loops until the whole array is filled, just like the counted overload.
                read += _Port.Read(data, read, data.Length - read);
            }
        }
    }

    /// <summary>
    /// Reads a byte from the SerialPort input buffer.
    /// </summary>
    /// <returns>The byte, cast to an Int32, or -1 if the end of the stream has been read. </returns>
    public int ReadByte()
    {
        // This read takes no lock and raises no event. It throws TimeoutException when no byte
        // comes within ReadTimeout.
        return (_Port.ReadByte());
    }
    #endregion

    /// <summary>
    /// Gets a STBL serial connection
    /// </summary>
    /// <param name="portName">The name of the port to create.</param>
    /// <returns>An SerialBasicConnection.</returns>
    public static SerialBasicConnection STBL_Connection(string portName)
    {

        // Even parity at 115200 baud with one-second timeouts. NewLine stays at the SerialPort
        // default "\n", not the "\r" of the other constructor.
        SerialPort port = new SerialPort
        {
            Parity = Parity.Even,
            StopBits = StopBits.One,
            BaudRate = 115200,
            ReadTimeout = 1000,
            WriteTimeout = 1000,
            PortName = portName
        };

        port.Open();

        // The port is already open, so the constructor takes it as it is.
        return (new SerialBasicConnection(port));
    }

    #region Private members

    private SerialPort _Port;
    private object _Lock;
    private bool _Disposed;

    #endregion

}
