namespace PrivoNex.Update;

/// <summary>
/// Updates the firmware of one device.
/// </summary>
public interface IUpdate
{
    /// <summary>
    /// Gets the name of the updater (the device it updates).
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the priority; lower priorities are updated first.
    /// </summary>
    int Priority { get; }

    /// <summary>
    /// Updates the device.
    /// </summary>
    void Update();

    /// <summary>
    /// Occurs when the updater reports what it is doing.
    /// </summary>
    event EventHandler<UpdateMessageEventArgs>? UpdateMessage;
}
