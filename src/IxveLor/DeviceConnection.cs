using System;

namespace PrivoNex.USB.Ports;

/// <summary>
/// Represents a device connection that wraps a generic connection and adds 
/// send with reconnection capability.
/// </summary>
public class DeviceConnection : IDisposable
{
    /// <summary>
    /// Event that is raised when connection data is sent or received.
    /// </summary>
    public event EventHandler<ConnectionDataEventArgs>? ConnectionData;

    /// <summary>
    /// Event that is raised when the connection state changes between Connected and Disconnected.
    /// </summary>
    public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceConnection"/> class with a basic connection.
    /// </summary>
    /// <param name="connection">The underlying basic connection to use.</param>
    public DeviceConnection(IBasicConnection connection)
    {
        _Disposed = false;
        _Connection = connection;
        _Connection.ConnectionData += Connection_ConnectionData;
        // A read or write waits at most 1000 ms. The TimeoutException that follows is what drives
        // the retry and reconnect loops below.
        _Connection.SetTimeouts(1000, 1000);
        // The default reconnect clears the buffers and sends a fixed line. It reports success only
        // if a reply comes back before the timeout.
        _Reconnect = Reconnect;
        _Converter = ResponseConverter;
        _Lock = new object();
        // Each command gets up to 5 attempts.
        _RetryCount = 5;
        _Filter = new ConnectionDataFilter();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DeviceConnection"/> class with custom reconnect and response conversion functions.
    /// </summary>
    /// <param name="connection">The underlying basic connection to use.</param>
    /// <param name="reconnect">A function to handle reconnection logic.</param>
    /// <param name="converter">A function to convert responses into a structured format.</param>
    public DeviceConnection(IBasicConnection connection, Func<IBasicConnection, bool> reconnect, Func<string, IResponseConverter> converter)
    {
        _Disposed = false;
        _Connection = connection;
        _Connection.ConnectionData += Connection_ConnectionData;
        _Reconnect = reconnect;
        _Converter = converter;
        _Lock = new object();
        _RetryCount = 5;
        _Filter = new ConnectionDataFilter();
    }

    /// <summary>
    /// Gets the name of the connection.
    /// </summary>
    public string ConnectionName => _Connection.ConnectionName;

    /// <summary>
    /// Gets the underlying basic connection.
    /// </summary>
    public IBasicConnection Connection => _Connection;

    /// <summary>
    /// Gets or sets the number of times to retry a command before giving up.
    /// </summary>
    public int RetryCount
    {
        get => _RetryCount;
        // Zero or less makes every send return null without touching the connection. The
        // connection state is still updated.
        set => _RetryCount = value;
    }

    /// <summary>
    /// Gets the filter that determines which connection data events should be ignored.
    /// </summary>
    public ConnectionDataFilter Filter => _Filter;

    /// <summary>
    /// Gets the number of timeouts that have occurred since the last successful communication.
    /// </summary>
    public int TimeoutCount => _TimeoutCount;

    /// <summary>
    /// Sends a command and returns the parsed response.
    /// </summary>
    /// <param name="commandData">The command to send.</param>
    /// <returns>An <see cref="IResponseConverter"/> representing the parsed response, or null if no valid response was received.</returns>
    public IResponseConverter? SendLineGetResponse(CommandBuilder commandData)
    {
        // Holding the lock keeps a command and its reply together, so a line sent from another
        // thread cannot slip between them. Reconnects also run under it.
        lock (_Lock)
        {
            var comm = commandData.CommandToSend;
            IResponseConverter? result = null;
            // Only TimeoutException is retried. Any other exception from the connection or the
            // converter leaves the method without updating the connection state.
            for (int i = 0; i < _RetryCount; i++)
            {
                try
                {
                    result = _Converter(_Connection.SendLineGetLine(comm));
                    // One reply resets the count, so the next state check reports connected again.
                    _TimeoutCount = 0;
                    break;
                }
                catch (TimeoutException)
                {
                    _TimeoutCount++;
                    // A failed reconnect ends the loop at once and the result stays null. Each
                    // timeout still counts, so 5 timeouts with good reconnects give a count of 5.
                    if (!_Reconnect(_Connection))
                    {
                        break;
                    }
                }
            }
            UpdateConnectionState();
            return (result);
        }
    }

    /// <summary>
    /// Sends a command from the arguments and returns the parsed response.
    /// </summary>
    /// <param name="args">The command to send.</param>
    /// <returns>An <see cref="IResponseConverter"/> representing the parsed response, or null if no valid response was received.</returns>
    public IResponseConverter? SendLineGetResponse(params string[] args)
    {
        lock (_Lock)
        {
            // Arguments here are joined with tab characters, while CommandBuilder separates them
            // with spaces.
            var comm = string.Join("\t", args);
            IResponseConverter? result = null;
            for (int i = 0; i < _RetryCount; i++)
            {
                try
                {
                    result = _Converter(_Connection.SendLineGetLine(comm));
                    _TimeoutCount = 0;
                    break;
                }
                catch (TimeoutException)
                {
                    _TimeoutCount++;
                    if (!_Reconnect(_Connection))
                    {
                        break;
                    }
                }
            }
            UpdateConnectionState();
            return (result);
        }
    }

    /// <summary>
    /// a read only get response
    /// </summary>
    /// <returns></returns>
    public IResponseConverter? GetResponse()
    {
        lock (_Lock)
        {
            IResponseConverter? result = null;
            for (int i = 0; i < _RetryCount; i++)
            {
                try
                {
                    // Only reads. After a timeout the reconnect sends a line before the next read
                    // is tried.
                    result = _Converter(_Connection.ReadLine());
                    _TimeoutCount = 0;
                    break;
                }
                catch (TimeoutException)
                {
                    _TimeoutCount++;
                    if (!_Reconnect(_Connection))
                    {
                        break;
                    }
                }
            }
            UpdateConnectionState();
            return (result);
        }
    }

    /// <summary>
    /// Sends a command and returns the raw response line.
    /// </summary>
    /// <param name="commandData">The command to send.</param>
    /// <returns>The raw response string, or null if no valid response was received.</returns>
    public string? SendLineGetLine(CommandBuilder commandData)
    {
        string? result = null;
        var response = SendLineGetResponse(commandData);
        if (response is not null)
        {
            // Stays null when every attempt timed out or a reconnect failed.
            result = response.InputString;
        }
        return (result);
    }

    /// <summary>
    ///  Sends a command and returns the first response argument as type T.
    /// </summary>
    /// <typeparam name="T">The type to which to cast the response value.</typeparam>
    /// <param name="commandData">The command to send.</param>
    /// <returns>The response value cast to the specified type, or default(T) if no valid response was received.</returns>
    public T SendLineGetValue<T>(CommandBuilder commandData)
    {
        // For value types, a failed exchange gives 0 or false, which cannot be told apart from a
        // real reply of that value.
        T result = default(T);
        var response = SendLineGetResponse(commandData);
        if (response is not null)
        {
            result = response.GetNextArgument<T>();
        }
        return (result);
    }

    /// <summary>
    /// Sends a command and returns true if the response was an acknowledgment, false otherwise.
    /// </summary>
    /// <param name="commandData">The command to send.</param>
    /// <returns>True if the response was an acknowledgment (e.g. "OK"), false otherwise.</returns>
    public bool SendLineSet(CommandBuilder commandData)
    {
        bool result = false;
        var response = SendLineGetResponse(commandData);
        // No reply and a reply that is not an acknowledgment both give false.
        if (response is not null && response.IsAcknowledge)
        {
            result = true;
        }
        return (result);
    }

    /// <summary>
    /// Clears the input and output buffers of the underlying connection.
    /// </summary>
    public void ClearBuffers()
    {
        _Connection.ClearBuffers();
    }

    #region IDisposable Support

    private bool _Disposed;

    /// <summary>
    /// Disposes the underlying connection.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Disposes the underlying connection.
    /// </summary>
    /// <param name="disposing">True to dispose managed resources; otherwise, false.</param>
    protected virtual void Dispose(bool disposing)
    {
        // Only the first Dispose call does anything.
        if (_Disposed)
        {
            return;
        }

        if (disposing)
        {
            _Connection?.Dispose();
            _Disposed = true;
        }
    }
    #endregion

    #region Private members

    private void Connection_ConnectionData(object? sender, ConnectionDataEventArgs e)
    {
        //Check to see if this is a filtered event
        if (_Filter.ShouldIgnore(e)) { return; }
        // The sender passed on is the underlying connection, not this object.
        ConnectionData?.Invoke(sender, e);
    }

    private readonly IBasicConnection _Connection;
    private readonly Func<IBasicConnection, bool> _Reconnect;
    private readonly Func<string, IResponseConverter> _Converter;
    private readonly object _Lock;
    private int _RetryCount;
    private readonly ConnectionDataFilter _Filter;

    private static bool Reconnect(IBasicConnection connection)
    {
        try
        {
            connection.ClearBuffers();
            connection.SendLineGetLine("W8KE");
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private static IResponseConverter ResponseConverter(string input)
    {
        return new ResponseConverter(input);
    }

    private int _TimeoutCount;
    private bool _Connected;

    private void UpdateConnectionState()
    {
        // Five timeouts in a row mark the connection as lost. This threshold is fixed and does not
        // depend on RetryCount.
        bool connected = _TimeoutCount < 5;
        // _Connected starts false, so the first exchange that leaves the count below 5 raises
        // Connected = true.
        if (connected != _Connected)
        {
            _Connected = connected;
            // Every caller holds _Lock here, so handlers run inside it. A send from another thread
            // waits until the handler returns.
            ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs(_Connected));
        }
    }

    #endregion
}
