namespace PrivoNex.Update;

/// <summary>
/// One update file: a name, a version and the hex images it holds for device ids.
/// </summary>
public class EsUpdateFile
{
    internal EsUpdateFile(string name, Version version, Dictionary<string, HexFile> images)
    {
        Name = name;
        Version = version;
        // The dictionary is kept as passed, not copied; EsUpdateFileCollection passes a fresh one
        // built by ToDictionary.
        _Images = images;
    }

    /// <summary>
    /// Gets the name of the file (the firmware it holds).
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the version of the firmware.
    /// </summary>
    public Version Version { get; }

    /// <summary>
    /// Gets the hex image that the file holds for a device id.
    /// </summary>
    /// <param name="deviceId">The device id.</param>
    /// <returns>The hex image.</returns>
    /// <exception cref="UpdateException">The file holds no image for that device id.</exception>
    public HexFile GetHexFile(string deviceId)
    {
        // The lookup is exact and case-sensitive. A missing id becomes UpdateException rather than
        // KeyNotFoundException.
        if (!_Images.TryGetValue(deviceId, out HexFile file))
        {
            throw (new UpdateException($"{Name} holds no image for device {deviceId}"));
        }
        return (file);
    }

    private readonly Dictionary<string, HexFile> _Images;
}
