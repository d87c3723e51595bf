/*
 * Wraps a TOML table read from the settings file, or an empty table when the file is missing.
 * Reads fall back to a default when a key is absent or of another type, and Save writes the whole
 * table.
 */
using Tomlyn;
using Tomlyn.Model;

namespace VendettaSettings.Services;

public class GameSettings(TomlTable table)
{
    public static GameSettings Load(string path) => new(File.Exists(path) ? Toml.ToModel(File.ReadAllText(path)) : new());

    /// <summary>
    /// A missing mode reads as empty, so it is not fullscreen.
    /// </summary>
    public bool WasFullscreen => Get("mode", "") == "fullscreen";

    // TOML integers are long, decimals double.
    public T Get<T>(string key, T fallback) => table.TryGetValue(key, out var value) && value is T typed ? typed : fallback;

    public void Set(string key, object value) => table[key] = value;

    public void Save(string path) => File.WriteAllText(path, Toml.FromModel(table));
}
