namespace PrivoNex.Update;

/// <summary>
/// Thrown when an update cannot be done.
/// </summary>
public class UpdateException : Exception
{
    /// <summary>
    /// Creates the exception.
    /// </summary>
    /// <param name="message">What went wrong.</param>
    public UpdateException(string message) : base(message)
    {
    }
}
