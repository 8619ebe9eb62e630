// Stand-in for the Windows registry (Microsoft.Win32.RegistryKey), which throws off Windows.
// Compiled into the test project only; the program uses the real registry. One in-memory key tree
// serves the whole process, with backslash-separated paths and names matched case-insensitively.
// It has only the members that InstallerCore calls.
namespace Microsoft.Win32;

public enum RegistryHive
{
    LocalMachine
}

public enum RegistryView
{
    Registry64
}

public sealed class RegistryKey : IDisposable
{
    private static readonly RegistryKey LocalMachine = new();

    private readonly Dictionary<string, RegistryKey> _subKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

    public int SubKeyCount => _subKeys.Count;
    public int ValueCount => _values.Count;

    /// <summary>
    /// Ignores both arguments and returns one shared root, whereas the real method opens the named
    /// hive in the named view.
    /// </summary>
    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) => LocalMachine;

    public RegistryKey? OpenSubKey(string name) => Find(name, create: false);

    /// <summary>
    /// Ignores writable, so a key opened read-only here still accepts SetValue, which the real
    /// class rejects.
    /// </summary>
    public RegistryKey? OpenSubKey(string name, bool writable) => Find(name, create: false);

    public RegistryKey CreateSubKey(string subkey) => Find(subkey, create: true)!;

    public string[] GetSubKeyNames() => _subKeys.Keys.ToArray();

    public object? GetValue(string? name) => _values.GetValueOrDefault(name ?? "");

    public void SetValue(string? name, object value) => _values[name ?? ""] = value;

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey) =>
        Delete(subkey, throwOnMissingSubKey, tree: true);

    public void DeleteSubKey(string subkey, bool throwOnMissingSubKey) =>
        Delete(subkey, throwOnMissingSubKey, tree: false);

    public void Close()
    {
    }

    public void Dispose() => Close();

    private RegistryKey? Find(string path, bool create)
    {
        var key = this;
        foreach (var name in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!key._subKeys.TryGetValue(name, out var child))
            {
                if (!create) return null;
                key._subKeys[name] = child = new RegistryKey();
            }
            key = child;
        }
        return key;
    }

    private void Delete(string path, bool throwOnMissingSubKey, bool tree)
    {
        var names = path.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var parent = Find(string.Join('\\', names[..^1]), create: false);
        if (parent is null || !parent._subKeys.TryGetValue(names[^1], out var key))
        {
            if (throwOnMissingSubKey) throw new ArgumentException("The subkey does not exist: " + path);
            return;
        }
        if (!tree && key.SubKeyCount > 0)
            throw new InvalidOperationException("The key has subkeys: " + path);
        parent._subKeys.Remove(names[^1]);
    }
}
