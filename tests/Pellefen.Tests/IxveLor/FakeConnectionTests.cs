using System.IO.Ports;
using PrivoNex.USB.Ports;

namespace Pellefen.Tests.IxveLor;

/// <summary>
/// The device at the other end of an IBasicConnection: it records each line sent and answers it through
/// <see cref="Answer"/> (which throws TimeoutException to play a silent device). Thread-safe: Dome polls from a timer.
/// The update tests' bootloaders derive from it and override the byte transfers.
/// </summary>
public class FakeConnection : IBasicConnection
{
    /// <summary>
    /// Guards _Lines and _Clears. SendLineGetLine holds it while Answer runs; Monitor is reentrant,
    /// so an Answer that reads Lines on the same thread does not deadlock.
    /// </summary>
    private readonly object _Lock = new();
    private readonly List<string> _Lines = new();
    private int _Clears;

    public FakeConnection(Func<string, string> answer, string name = "fake")
    {
        Answer = answer;
        ConnectionName = name;
    }

    public Func<string, string> Answer { get; set; }

    /// <summary>
    /// A copy, so a caller can enumerate it while the timer keeps sending.
    /// </summary>
    public string[] Lines { get { lock (_Lock) { return _Lines.ToArray(); } } }

    public int Clears { get { lock (_Lock) { return _Clears; } } }

    public bool Disposed { get; private set; }

    public event EventHandler<ConnectionDataEventArgs>? ConnectionData;

    /// <summary>Raises ConnectionData as SerialBasicConnection does.</summary>
    public void Raise(string? sent, string? received) => ConnectionData?.Invoke(this, new ConnectionDataEventArgs(sent, received));

    public string SendLineGetLine(string line)
    {
        lock (_Lock)
        {
            // The line is recorded before Answer runs. A throwing Answer (a timeout) still leaves
            // it in Lines, but then ConnectionData is not raised.
            _Lines.Add(line);
            var response = Answer(line);
            Raise(line, response);
            return response;
        }
    }

    /// <summary>
    /// Only counted, so a test can see that a reconnect cleared the buffers.
    /// </summary>
    public void ClearBuffers() { lock (_Lock) { _Clears++; } }
    public void SetTimeouts(int readTimeout, int writeTimeout) { }
    /// <summary>
    /// Only a flag, so calling it twice does no harm.
    /// </summary>
    public void Dispose() => Disposed = true;

    public string ConnectionName { get; }
    public uint BytesToRead => 0;
    public int ReadTimeout { get; set; }
    public int WriteTimeout { get; set; }
    public StopBits StopBits { get; set; }
    public Parity Parity { get; set; }
    public string NewLine { get; set; } = "\r";
    public bool IsOpen => true;
    public UsbSerialPortInfo? PortInfo { get; set; }
    public bool TryOpen() => true;
    public void Close() { }
    /// <summary>
    /// These throw NotSupportedException so that a test reaching them fails at once.
    /// </summary>
    public void WriteLine(string line) => throw new NotSupportedException();
    public void SendLine(string line) => throw new NotSupportedException();
    /// <summary>The device speaks unasked: Answer("") gives its line.</summary>
    public string ReadLine() => Answer("");
    /// <summary>
    /// Virtual so the bootloader fakes can override them. The one-argument forms forward here and
    /// so follow the override.
    /// </summary>
    public virtual void WriteBytes(byte[] data, int offset, int count) => throw new NotSupportedException();
    public void WriteBytes(byte[] data) => WriteBytes(data, 0, data.Length);
    public virtual void ReadBytes(byte[] data, int offset, int count) => throw new NotSupportedException();
    public void ReadBytes(byte[] data) => ReadBytes(data, 0, data.Length);
    public int ReadByte() => throw new NotSupportedException();
    public void ChangeBaudRate(int baudRate) => throw new NotSupportedException();
}
