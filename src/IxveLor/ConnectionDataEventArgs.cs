using System;

namespace PrivoNex.USB.Ports;

/// <summary>
/// Holds the data that was sent to and received from a connection.
/// </summary>
public class ConnectionDataEventArgs : EventArgs
{
    /// <summary>
    /// Creates the event data.
    /// </summary>
    /// <param name="sent">The line sent to the device, or null if nothing was sent.</param>
    /// <param name="received">The line received from the device, or null if nothing was received.</param>
    public ConnectionDataEventArgs(string? sent, string? received)
    {
        // Either value may be null. The filter reads only Sent, so an event with no sent line is
        // always passed on.
        Sent = sent;
        // Handlers must check Received for null before using it.
        Received = received;
    }

    /// <summary>
    /// Gets the line sent to the device, or null if nothing was sent.
    /// </summary>
    public string? Sent { get; }

    /// <summary>
    /// Gets the line received from the device, or null if nothing was received.
    /// </summary>
    public string? Received { get; }
}
