namespace PrivoNex.Update;

/// <summary>
/// Runs a set of updaters in priority order and reports their overall progress.
/// </summary>
public class UpdateManager : IDisposable
{
    /// <summary>
    /// Occurs once when the update starts.
    /// </summary>
    public event EventHandler<EventArgs>? UpdateStarted;

    /// <summary>
    /// Occurs when the overall progress (the mean of the updaters' progress) changes.
    /// </summary>
    public event EventHandler<ProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Adds an updater.
    /// </summary>
    /// <param name="update">The updater.</param>
    public void Add(IUpdate update)
    {
        _Updates.Add(update);
        // Updaters without IProgressEvent still count in the divisor but add 0. For example, two
        // updaters with only one reporting 1.0 give 0.5 overall.
        if (update is IProgressEvent progress)
        {
            progress.ProgressChanged += (s, e) =>
            {
                _Progress[update] = e.Progress;
                // The mean is taken over every added updater, not just those that have reported.
                ProgressChanged?.Invoke(this, new ProgressEventArgs(_Progress.Values.Sum() / _Updates.Count));
            };
        }
    }

    /// <summary>
    /// Runs the updaters in priority order, lowest first.
    /// </summary>
    public void Update()
    {
        UpdateStarted?.Invoke(this, EventArgs.Empty);
        // OrderBy is stable, so equal priorities run in the order they were added. An exception
        // ends the run and skips the rest.
        foreach (IUpdate update in _Updates.OrderBy(u => u.Priority))
        {
            update.Update();
        }
    }

    /// <summary>
    /// Disposes the updaters.
    /// </summary>
    public void Dispose()
    {
        // Only updaters that implement IDisposable are disposed; the list itself is kept.
        foreach (IUpdate update in _Updates)
        {
            (update as IDisposable)?.Dispose();
        }
    }

    private readonly List<IUpdate> _Updates = new List<IUpdate>();
    private readonly Dictionary<IUpdate, double> _Progress = new Dictionary<IUpdate, double>();
}
