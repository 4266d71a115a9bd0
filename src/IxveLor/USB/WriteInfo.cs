using System.Buffers.Binary;

namespace PrivoNex.USB;

/// <summary>
/// Holds a command for a USB device and, once it has come, the device's answer.
/// </summary>
public class WriteInfo
{
    /// <summary>
    /// It starts empty with a maximum of 1, so only one answer can wait. A second Release before
    /// any wait throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _Semaphore = new(0, 1);

    /// <summary>
    /// Gets the command's bytes: command, sub-command, then the arguments.
    /// </summary>
    public List<byte> Data { get; } = new();

    /// <summary>
    /// Gets the answer, or null while none has come.
    /// </summary>
    public ReadInfo? ReadInfo { get; private set; }

    /// <summary>
    /// Adds a byte.
    /// </summary>
    public void Add(byte value)
    {
        Data.Add(value);
    }

    /// <summary>
    /// Adds a double as 8 bytes, little-endian IEEE 754.
    /// </summary>
    public void Add(double value)
    {
        var bytes = new byte[8];
        BinaryPrimitives.WriteDoubleLittleEndian(bytes, value);
        Data.AddRange(bytes);
    }

    /// <summary>
    /// Adds a bool as one byte, 1 or 0.
    /// </summary>
    public void Add(bool value)
    {
        Data.Add(value ? (byte)1 : (byte)0);
    }

    /// <summary>
    /// Forgets the previous answer before the command is sent again.
    /// </summary>
    public void ResetSemaphone()
    {
        ReadInfo = null;
        // Wait(0) takes a leftover signal from an earlier answer without blocking, so the next
        // wait ends only on a new answer.
        _Semaphore.Wait(0);
    }

    /// <summary>
    /// Waits until the answer has come or the time has run out.
    /// </summary>
    /// <returns>True if the answer has come.</returns>
    public bool AwaitResponse(int timeoutMs, CancellationToken token)
    {
        // A cancelled token throws OperationCanceledException instead of returning false.
        return (_Semaphore.Wait(timeoutMs, token));
    }

    /// <summary>
    /// Waits until the answer has come or the time has run out.
    /// </summary>
    /// <returns>True if the answer has come.</returns>
    public async Task<bool> AwaitResponseAsync(int timeoutMs, CancellationToken token)
    {
        return (await _Semaphore.WaitAsync(timeoutMs, token));
    }

    internal void SetResponse(ReadInfo readInfo)
    {
        // The answer is stored before the release, so a waiter that wakes always finds it.
        ReadInfo = readInfo;
        _Semaphore.Release();
    }
}
