namespace PrivoNex.Update;

/// <summary>
/// A message from an updater.
/// </summary>
public class UpdateMessageEventArgs : EventArgs
{
    /// <summary>
    /// Creates the arguments.
    /// </summary>
    /// <param name="message">The message.</param>
    public UpdateMessageEventArgs(string message)
    {
        // The message is stored as given; null is not rejected.
        Message = message;
    }

    /// <summary>
    /// Gets the message.
    /// </summary>
    public string Message { get; }
}
