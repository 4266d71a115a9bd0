namespace PrivoNex.Update;

/// <summary>
/// How a <see cref="BasicUpdater"/> updates its device.
/// </summary>
public class UpdateConfiguration
{
    /// <summary>
    /// Gets or sets whether the connection is a bootloader already,
    /// so that no PROG is sent first.
    /// </summary>
    public bool Loader { get; set; }
}
