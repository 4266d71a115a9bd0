using PrivoNex.USB.Ports;

namespace PrivoNex.Update;

/// <summary>
/// Updates a serial device through its bootloader: PROG (unless the connection is a
/// bootloader already), then every record of the image as an Intel HEX line, each
/// acknowledged with "A".
/// </summary>
public class BasicUpdater : IUpdate, IProgressEvent, IDisposable
{
    /// <summary>
    /// Creates the updater.
    /// </summary>
    /// <param name="connection">The connection to the device.</param>
    /// <param name="file">The image to send.</param>
    /// <param name="configuration">How to update.</param>
    public BasicUpdater(IBasicConnection connection, HexFile file, UpdateConfiguration configuration)
    {
        _Connection = connection;
        _File = file;
        _Configuration = configuration;
    }

    /// <summary>
    /// Occurs when the updater reports what it is doing.
    /// </summary>
    public event EventHandler<UpdateMessageEventArgs>? UpdateMessage;

    /// <summary>
    /// Occurs when the progress changes.
    /// </summary>
    public event EventHandler<ProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Occurs when the whole image has been acknowledged.
    /// </summary>
    public event EventHandler<EventArgs>? Completed;

    /// <summary>
    /// Gets the name of the connection.
    /// </summary>
    public string Name => _Connection.ConnectionName;

    /// <summary>
    /// Gets or sets the priority; lower priorities are updated first.
    /// </summary>
    public int Priority { get; set; }

    /// <summary>
    /// Sends the image to the device.
    /// </summary>
    /// <exception cref="UpdateException">The device answered an error or did not answer.</exception>
    public void Update()
    {
        try
        {
            // PROG is only sent when the connection is not a bootloader already, and its "A" must
            // come back before the first record goes out.
            if (!_Configuration.Loader)
            {
                Send("PROG");
            }
            UpdateMessage?.Invoke(this, new UpdateMessageEventArgs("Programming"));
            List<string> records = _File.Records;
            for (int i = 0; i < records.Count; i++)
            {
                // Records are held without the leading colon of an Intel HEX line, so it is added
                // here.
                Send(":" + records[i]);
                // Progress is the fraction of records acknowledged, e.g. 50 of 200 gives 0.25. An
                // empty image reports no progress and completes at once.
                ProgressChanged?.Invoke(this, new ProgressEventArgs((double)(i + 1) / records.Count));
            }
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (TimeoutException)
        {
            // Only a timeout is turned into an UpdateException; other exceptions pass through
            // unchanged.
            throw (new UpdateException($"{Name} did not answer"));
        }
    }

    /// <summary>
    /// Disposes the connection.
    /// </summary>
    public void Dispose()
    {
        _Connection.Dispose();
    }

    private void Send(string line)
    {
        ResponseConverter response = new ResponseConverter(_Connection.SendLineGetLine(line));
        // Any answer but "A", including "E,n", stops the update at this line. The answer and its
        // code go into the message.
        if (!response.IsAcknowledge)
        {
            throw (new UpdateException($"{Name} answered \"{response.InputString}\" (error {response.ErrorCode}) to {line}"));
        }
    }

    private readonly IBasicConnection _Connection;
    private readonly HexFile _File;
    private readonly UpdateConfiguration _Configuration;
}
