// Stand-in for the Windows registry (Microsoft.Win32), compiled into the agent only when it is not
// built on Windows. HKLM lives in one folder, CommonApplicationData/Registry/HKLM: a key is a
// folder (its path split at '\'), a value is a file holding its text. A DWord is written as
// "dword:<n>" and comes back from GetValue as an int.
namespace Microsoft.Win32;

/// <summary>
/// Keeps only the String and DWord kinds, numbered as in the real enum, which has more kinds.
/// </summary>
public enum RegistryValueKind
{
    String = 1,
    DWord = 4
}

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Registry", "HKLM"));
}

public sealed class RegistryKey : IDisposable
{
    private const string DWordPrefix = "dword:";
    private readonly string _folder;

    internal RegistryKey(string folder) => _folder = folder;

    /// <summary>
    /// The writable argument is ignored here, so even false gives a key that can be written, unlike
    /// the real method, which then opens the key read-only.
    /// </summary>
    public RegistryKey? CreateSubKey(string subkey, bool writable)
    {
        var folder = SubFolder(subkey);
        Directory.CreateDirectory(folder);
        return new RegistryKey(folder);
    }

    public RegistryKey? OpenSubKey(string name)
    {
        var folder = SubFolder(name);
        return Directory.Exists(folder) ? new RegistryKey(folder) : null;
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind = RegistryValueKind.String)
    {
        var text = valueKind == RegistryValueKind.DWord
            ? DWordPrefix + Convert.ToInt32(value)
            : Convert.ToString(value) ?? "";
        File.WriteAllText(Path.Combine(_folder, name), text);
    }

    public object? GetValue(string name)
    {
        var file = Path.Combine(_folder, name);
        if (!File.Exists(file)) return null;
        var text = File.ReadAllText(file);
        return text.StartsWith(DWordPrefix, StringComparison.Ordinal)
               && int.TryParse(text[DWordPrefix.Length..], out var number)
            ? number
            : text;
    }

    public string[] GetValueNames() =>
        Directory.Exists(_folder) ? Directory.GetFiles(_folder).Select(f => Path.GetFileName(f)).ToArray() : [];

    public string[] GetSubKeyNames() =>
        Directory.Exists(_folder) ? Directory.GetDirectories(_folder).Select(d => Path.GetFileName(d)).ToArray() : [];

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var file = Path.Combine(_folder, name);
        if (File.Exists(file)) File.Delete(file);
        else if (throwOnMissingValue) throw new ArgumentException("No value exists with that name: " + name);
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        var folder = SubFolder(subkey);
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        else if (throwOnMissingSubKey) throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist: " + subkey);
    }

    public void Dispose()
    {
    }

    private string SubFolder(string subkey) =>
        Path.Combine(new[] { _folder }.Concat(subkey.Split('\\', StringSplitOptions.RemoveEmptyEntries)).ToArray());
}
