namespace PrivoNex.Update;

/// <summary>
/// Reports the progress of a long operation.
/// </summary>
public interface IProgressEvent
{
    /// <summary>
    /// Occurs when the progress changes.
    /// </summary>
    event EventHandler<ProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Occurs when the operation has completed.
    /// </summary>
    event EventHandler<EventArgs>? Completed;
}
