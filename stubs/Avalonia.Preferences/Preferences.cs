// Stand-in for the Avalonia.Preferences package: key/value preferences kept in a JSON file
// under the user's application-data folder.
using System.Reflection;
using System.Text.Json;

namespace Avalonia.Preferences;

public class Preferences
{
    private readonly string _FilePath;
    private readonly Dictionary<string, JsonElement> _Values;

    /// <param name="name">The folder under the application-data folder; null: the program's assembly name.</param>
    public Preferences(string? name)
    {
        name ??= Assembly.GetEntryAssembly()?.GetName().Name ?? "Avalonia.Preferences";
        _FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), name, "preferences.json");
        _Values = File.Exists(_FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(_FilePath))!
            : new Dictionary<string, JsonElement>();
    }

    public bool ContainsKey(string key) => _Values.ContainsKey(key);

    public T Get<T>(string key, T defaultValue)
        => _Values.TryGetValue(key, out var value) ? value.Deserialize<T>()! : defaultValue;

    public void Set<T>(string key, T value)
    {
        _Values[key] = JsonSerializer.SerializeToElement(value);
        Save();
    }

    public void Clear()
    {
        _Values.Clear();
        Save();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_FilePath)!);
        File.WriteAllText(_FilePath, JsonSerializer.Serialize(_Values));
    }
}
