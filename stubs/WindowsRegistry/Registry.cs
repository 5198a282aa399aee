// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey) off Windows, where
// the framework's registry has no keys. Only the members that LocalAgent's RegistryConfig calls.
// Keys and their values live in one JSON file under the user's data folder; strings and binary
// values are kept apart, as REG_SZ and REG_BINARY are.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("", writable: true);
}

public sealed class RegistryKey : IDisposable
{
    private static readonly object Lock = new();
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly string _path;
    private readonly bool _writable;

    internal RegistryKey(string path, bool writable)
    {
        _path = path;
        _writable = writable;
    }

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "DorleVik", "registry.json");

    /// <summary>Null when the key does not exist, as the registry answers.</summary>
    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        lock (Lock)
            return Load().ContainsKey(Combine(name)) ? new RegistryKey(Combine(name), writable) : null;
    }

    /// <summary>
    /// Only the full path is recorded, so OpenSubKey of an intermediate key gives null here, while
    /// the registry creates each key along the path.
    /// </summary>
    public RegistryKey CreateSubKey(string name)
    {
        lock (Lock)
        {
            var store = Load();
            store.TryAdd(Combine(name), new());
            Save(store);
        }
        return new RegistryKey(Combine(name), writable: true);
    }

    public object? GetValue(string name)
    {
        lock (Lock)
        {
            if (!Load().TryGetValue(_path, out var values) || !values.TryGetValue(name, out var value)) return null;
            return value.Kind == RegistryValueKind.Binary ? Convert.FromBase64String(value.Data) : value.Data;
        }
    }

    /// <summary>
    /// Anything but a byte array is stored as a string, so an int reads back as a string, unlike
    /// the registry, which stores it as a DWORD.
    /// </summary>
    public void SetValue(string name, object value)
        => SetValue(name, value, value is byte[] ? RegistryValueKind.Binary : RegistryValueKind.String);

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        if (!_writable) throw new UnauthorizedAccessException($"Cannot write to the registry key {_path}.");
        var data = valueKind == RegistryValueKind.Binary ? Convert.ToBase64String((byte[])value) : value.ToString() ?? "";
        lock (Lock)
        {
            var store = Load();
            if (!store.TryGetValue(_path, out var values)) store[_path] = values = new();
            values[name] = new StoredValue(valueKind, data);
            Save(store);
        }
    }

    public void Dispose() { }

    private string Combine(string name) => _path.Length == 0 ? name : _path + "\\" + name;

    private static Dictionary<string, Dictionary<string, StoredValue>> Load()
        => File.Exists(StorePath)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, StoredValue>>>(File.ReadAllText(StorePath), Json)!
            : new();

    private static void Save(Dictionary<string, Dictionary<string, StoredValue>> store)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(store, Json));
    }

    private sealed record StoredValue(RegistryValueKind Kind, string Data);
}
