namespace PrivoNex.USB;

/// <summary>
/// Defines what a USB device that speaks in command and answer packets must support.
/// </summary>
public interface IUSBDevice
{
    /// <summary>
    /// Occurs when the device has gone.
    /// </summary>
    event EventHandler? DeviceUnplugged;
    /// <summary>
    /// Occurs when a device of the same ids is back and open again.
    /// </summary>
    event EventHandler? DeviceReconnected;
    /// <summary>
    /// Gets and sets the timeout of a read from the IN endpoint.
    /// </summary>
    uint InTimeoutMilliSeconds { get; set; }
    /// <summary>
    /// Gets and sets the timeout of a write to the OUT endpoint.
    /// </summary>
    uint OutTimeoutMilliSeconds { get; set; }
    /// <summary>
    /// Gets and sets how long a caller waits for an answer.
    /// </summary>
    uint ResponseTimeoutMilliSeconds { get; set; }
    /// <summary>
    /// Gets a value indicating if the device has gone and is being looked for.
    /// </summary>
    bool Reconnecting { get; }
    /// <summary>
    /// Sends the command and hands the answer to it.
    /// </summary>
    void Write(WriteInfo writeInfo);
    /// <summary>
    /// Reads from the IN endpoint into the buffer.
    /// </summary>
    /// <returns>The number of bytes read.</returns>
    int BulkRead(byte[] buffer, int timeout);
    /// <summary>
    /// Drops whatever the IN endpoint still has queued.
    /// </summary>
    void BulkReadFlush();
}
