namespace PrivoNex.Update;

/// <summary>
/// The progress of an operation.
/// </summary>
public class ProgressEventArgs : EventArgs
{
    /// <summary>
    /// Creates the arguments.
    /// </summary>
    /// <param name="progress">The progress, from 0 to 1.</param>
    public ProgressEventArgs(double progress)
    {
        // The value is not range-checked; UpdateManager averages these values, so values outside 0
        // to 1 skew its total.
        Progress = progress;
    }

    /// <summary>
    /// Gets the progress, from 0 to 1.
    /// </summary>
    public double Progress { get; }
}
