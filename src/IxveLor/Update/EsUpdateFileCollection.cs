namespace PrivoNex.Update;

/// <summary>
/// The update files, by name.
/// </summary>
/// <remarks>
/// An update file is plain text: the name on the first line, the version on the second,
/// then a device id line followed by the Intel HEX lines of its image (more device id
/// lines, each followed by its image, may follow).
/// </remarks>
public class EsUpdateFileCollection
{
    /// <summary>
    /// Reads one update file; it replaces a file of the same name.
    /// </summary>
    /// <param name="stream">The update file.</param>
    public void Add(Stream stream)
    {
        using StreamReader reader = new StreamReader(stream);
        // If the stream is empty, ReadLine returns null here, so a file without name and version
        // lines throws. The version text must parse as System.Version, e.g. "1.2.3".
        string name = reader.ReadLine().Trim();
        Version version = new Version(reader.ReadLine().Trim());
        Dictionary<string, List<string>> images = new Dictionary<string, List<string>>();
        List<string> lines = null;
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            // Record lines must follow a device id line, which creates the list they join.
            if (line.StartsWith(':'))
            {
                lines.Add(line);
            }
            else if (line.Length > 0)
            {
                lines = new List<string>();
                images[line] = lines;
            }
        }
        // This replaces any file of the same name, even one with a newer version.
        _Files[name] = new EsUpdateFile(name, version, images.ToDictionary(image => image.Key, image => new HexFile(image.Value)));
    }

    /// <summary>
    /// Whether the collection holds a file of that name with a newer version.
    /// </summary>
    /// <param name="name">The name of the file.</param>
    /// <param name="version">The version the device has.</param>
    /// <returns>True if the device needs updating.</returns>
    public bool NeedsUpdating(string name, Version version)
    {
        // The version must be strictly newer; an equal version or an unknown name gives false.
        return (_Files.TryGetValue(name, out EsUpdateFile file) && file.Version > version);
    }

    /// <summary>
    /// Gets the file of that name.
    /// </summary>
    /// <param name="name">The name of the file.</param>
    /// <returns>The file.</returns>
    public EsUpdateFile GetFile(string name)
    {
        // An unknown name throws KeyNotFoundException.
        return (_Files[name]);
    }

    private readonly Dictionary<string, EsUpdateFile> _Files = new Dictionary<string, EsUpdateFile>();
}
