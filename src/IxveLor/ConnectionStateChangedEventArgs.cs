using System;

namespace PrivoNex.USB.Ports;

/// <summary>
/// Holds the new state of a connection when it changes between connected and disconnected.
/// </summary>
public class ConnectionStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// Creates the event data.
    /// </summary>
    /// <param name="connected">True if the device is now connected, false if it is not.</param>
    public ConnectionStateChangedEventArgs(bool connected)
    {
        // Only raised when the state flips, so two events in a row never carry the same value.
        Connected = connected;
    }

    /// <summary>
    /// Gets a value indicating if the device is now connected.
    /// </summary>
    public bool Connected { get; }
}
