// Part of the stand-in host for Windows (see AppHost.cs): Preferences kept in a JSON file.
using System.Text.Json;

namespace Mortar.Host;

/// <summary>Preferences kept in one JSON file, written on every change, so settings survive a restart.</summary>
public sealed class JsonPreferences : IPreferences
{
    readonly string _path;
    readonly Dictionary<string, JsonElement> _values;

    public JsonPreferences(string path)
    {
        _path = path;
        _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? []
            : [];
    }

    /// <summary>The default place: the user's application-data folder, under Mortar.</summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mortar", "preferences.json");

    static string Key(string key, string? sharedName) => sharedName is null ? key : $"{sharedName}/{key}";

    public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey(Key(key, sharedName));

    public void Remove(string key, string? sharedName = null)
    {
        _values.Remove(Key(key, sharedName));
        Save();
    }

    public void Clear(string? sharedName = null)
    {
        foreach (var key in _values.Keys.Where(k => sharedName is null || k.StartsWith(sharedName + "/")).ToList())
            _values.Remove(key);
        Save();
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        _values[Key(key, sharedName)] = JsonSerializer.SerializeToElement(value);
        Save();
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        _values.TryGetValue(Key(key, sharedName), out var value) ? value.Deserialize<T>()! : defaultValue;

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
    }
}
