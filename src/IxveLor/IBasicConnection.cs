using System.IO.Ports;
using System;

namespace PrivoNex.USB.Ports;

/// <summary>
/// Defines what the basic connection must support for the connection to work
/// with the device.
/// </summary>
public interface IBasicConnection : IDisposable
{
    /// <summary>
    /// Gets the name of the connection.
    /// </summary>
    string ConnectionName { get; }
    /// <summary>
    /// Gets the number of bytes to read
    /// </summary>
    uint BytesToRead { get; }
    /// <summary>
    /// Gets and sets the read timeout.
    /// </summary>
    int ReadTimeout { get; set;  }
    /// <summary>
    /// Gets and sets the write timeout.
    /// </summary>
    int WriteTimeout { get; set; }
    /// <summary>
    /// Gets and sets the stop bits.
    /// </summary>
    StopBits StopBits { get; set; }
    /// <summary>
    /// Gets and sets the Parity.
    /// </summary>
    Parity Parity { get; set; }
    /// <summary>
    /// Gets and sets the NewLine used to end communications.
    /// </summary>
    string NewLine { get; set; }
    /// <summary>
    /// Gets a value indicating if the port is open.
    /// </summary>
    bool IsOpen { get; }


    /// <summary>
    /// May be null. LinuxUsbInfo.GetUsbSerialPortInfo gives null whenever any of the four udev keys
    /// it needs is missing, so readers of this property must check for null before using it.
    /// </summary>
    public UsbSerialPortInfo? PortInfo { get;set;}

    /// <summary>
    /// Tries to open the port. 
    /// Implementers should swallow any exceptions.
    /// </summary>
    /// <returns>True if success, otherwise false.</returns>
    bool TryOpen();
    /// <summary>
    /// Closes the port.
    /// </summary>
    void Close();
    /// <summary>
    /// Writes a line to the connection.
    /// </summary>
    void WriteLine(string line);
    /// <summary>
    /// Sends a line to the connection. 
    /// </summary>
    void SendLine(string line);
    /// <summary>
    /// Reads a line (terminated by NewLine) from the connection
    /// </summary>
    /// <returns>The string read from the connection</returns>
    string ReadLine();
    /// <summary>
    /// Sends a command and returns the response as a line.
    /// </summary>
    /// <param name="line">The command to send.</param>
    /// <returns>The response.</returns>
    string SendLineGetLine(string line);
    /// <summary>
    /// Writes a number of bytes from a byte array to the serial port using data from a buffer.
    /// </summary>
    /// <param name="data">The byte array that contains the data to write to the port.</param>
    /// <param name="offset">The zero-based byte offset in the buffer parameter at which to begin copying bytes to the port.</param>
    /// <param name="count">The number of bytes to write.</param>
    void WriteBytes(byte[] data, int offset, int count);
    /// <summary>
    /// Writes a number of bytes to the serial port using data from a buffer.
    /// </summary>
    /// <param name="data">The byte array that contains the data to write to the port.</param>
    void WriteBytes(byte[] data);
    /// <summary>
    /// Reads a number of bytes from the SerialPort input buffer and writes those bytes into a byte array at the specified offset.
    /// </summary>
    /// <param name="data">The byte array to write the input to.</param>
    /// <param name="offset">The zero-based byte offset in the array at which to begin writing.</param>
    /// <param name="count"> The number of bytes to read into the byte array.</param>
    void ReadBytes(byte[] data, int offset, int count);
    /// <summary>
    /// Reads from the SerialPort input buffer and writes those bytes to a byte array.
    /// </summary>
    /// <param name="data">The byte array to write the input to.</param>
    void ReadBytes(byte[] data);
    /// <summary>
    /// Reads a byte from the SerialPort input buffer.
    /// </summary>
    /// <returns>The byte, cast to an Int32, or -1 if the end of the stream has been read. </returns>
    int ReadByte();
    /// <summary>
    /// Changes the baudrate of the connection
    /// </summary>
    /// <param name="baudRate">New baudrate of the connection</param>
    void ChangeBaudRate(int baudRate);
    /// <summary>
    /// Sets the read and write timeout for the connection
    /// </summary>
    /// <param name="readTimeout">The read timeout period in milliseconds</param>
    /// <param name="writeTimeout">The write timeout period in milliseconds</param>
    void SetTimeouts(int readTimeout, int writeTimeout);
    /// <summary>
    /// Clears any old data out of the input and output buffers.
    /// </summary>
    void ClearBuffers();
    /// <summary>
    /// Occurs when data is sent or received over the connection.
    /// </summary>
    event EventHandler<ConnectionDataEventArgs>? ConnectionData;

}
