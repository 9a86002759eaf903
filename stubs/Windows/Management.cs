// Stand-in for WMI (System.Management), compiled into the agent only when it is not built on
// Windows. "SELECT ... FROM Win32_OperatingSystem | Win32_ComputerSystem | Win32_BIOS" answers from
// this machine (/etc/os-release, Environment.OSVersion, /sys/class/dmi/id); a missing source gives
// no value. WESL_UserSetting in root\standardcimv2\embedded stands in for Shell Launcher: its
// methods record the change in the stand-in registry under HKLM\SOFTWARE\WESL_UserSetting (the
// Enabled flag, and a key per SID with its Shell and DefaultAction) and return ReturnValue 0.
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management;

public class ManagementException : Exception
{
    public ManagementException(string message) : base(message)
    {
    }
}

public sealed class ManagementScope
{
    private const string EmbeddedNamespace = @"root\standardcimv2\embedded";

    public ManagementScope(string path) => Path = path;

    internal string Path { get; }

    internal bool IsEmbedded => Path.TrimStart('\\', '.').Equals(EmbeddedNamespace, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts only the embedded namespace. System.Management also connects to other namespaces,
    /// such as root\cimv2, which this stub rejects.
    /// </summary>
    public void Connect()
    {
        if (!IsEmbedded) throw new ManagementException("Invalid namespace " + Path);
    }
}

public sealed class ManagementPath
{
    public ManagementPath(string path) => ClassName = path;

    internal string ClassName { get; }
}

public sealed class PropertyData
{
    internal PropertyData(string name) => Name = name;

    public string Name { get; }
}

public class ManagementBaseObject : IDisposable
{
    private readonly List<string> _names = new();
    private readonly Dictionary<string, object?> _values = new(StringComparer.OrdinalIgnoreCase);

    internal ManagementBaseObject(IEnumerable<KeyValuePair<string, object?>> values)
    {
        foreach (var (name, value) in values)
        {
            _names.Add(name);
            _values[name] = value;
        }
    }

    public IReadOnlyList<PropertyData> Properties => _names.Select(n => new PropertyData(n)).ToList();

    public object? this[string propertyName]
    {
        // A missing property gives null in this stub, unlike System.Management, which throws
        // ManagementException.
        get => _values.TryGetValue(propertyName, out var value) ? value : null;
        set
        {
            if (!_values.ContainsKey(propertyName)) throw new ManagementException("Not found: " + propertyName);
            _values[propertyName] = value;
        }
    }

    /// <summary>
    /// Releases nothing, unlike System.Management, whose objects free an underlying WMI object.
    /// </summary>
    public void Dispose()
    {
    }
}

public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(IEnumerable<KeyValuePair<string, object?>> values) : base(values)
    {
    }
}

public sealed class ManagementClass : ManagementObject
{
    private const string WeslClass = "WESL_UserSetting";
    private const string WeslKey = @"SOFTWARE\WESL_UserSetting";

    private static readonly Dictionary<string, string[]> WeslMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SetCustomShell"] = ["Sid", "Shell", "CustomReturnCodes", "CustomReturnCodesAction", "DefaultAction"],
        ["RemoveCustomShell"] = ["Sid"],
        ["SetEnabled"] = ["Enabled"],
    };

    private readonly ManagementScope _scope;
    private readonly ManagementPath _path;

    public ManagementClass(ManagementScope scope, ManagementPath path, object? options) : base([])
    {
        _scope = scope;
        _path = path;
    }

    public void Get()
    {
        if (!_scope.IsEmbedded || !_path.ClassName.Equals(WeslClass, StringComparison.OrdinalIgnoreCase))
            throw new ManagementException("Not found: " + _path.ClassName);
    }

    public ManagementBaseObject GetMethodParameters(string methodName)
    {
        Get();
        if (!WeslMethods.TryGetValue(methodName, out var names))
            throw new ManagementException("Method not found: " + methodName);
        return new ManagementBaseObject(names.Select(n => new KeyValuePair<string, object?>(n, null)));
    }

    /// <summary>
    /// Neither scope nor class is checked here, and options is ignored. SetCustomShell keeps only
    /// Shell and DefaultAction and drops both custom return code parameters.
    /// </summary>
    public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object? options)
    {
        using var key = Registry.LocalMachine.CreateSubKey(WeslKey, true)!;
        switch (methodName.ToLowerInvariant())
        {
            case "setcustomshell":
                using (var sidKey = key.CreateSubKey(Convert.ToString(inParameters["Sid"])!, true)!)
                {
                    sidKey.SetValue("Shell", Convert.ToString(inParameters["Shell"]) ?? "");
                    sidKey.SetValue("DefaultAction", Convert.ToInt32(inParameters["DefaultAction"] ?? 0), RegistryValueKind.DWord);
                }
                break;
            case "removecustomshell":
                key.DeleteSubKeyTree(Convert.ToString(inParameters["Sid"])!, false);
                break;
            case "setenabled":
                key.SetValue("Enabled", Convert.ToBoolean(inParameters["Enabled"]) ? 1 : 0, RegistryValueKind.DWord);
                break;
            default:
                throw new ManagementException("Method not found: " + methodName);
        }
        return new ManagementBaseObject([new KeyValuePair<string, object?>("ReturnValue", 0u)]);
    }

    public object InvokeMethod(string methodName, object?[] args)
    {
        var inParameters = GetMethodParameters(methodName);
        var names = inParameters.Properties;
        for (var i = 0; i < args.Length && i < names.Count; i++)
            inParameters[names[i].Name] = args[i];
        // Like System.Management, the array form answers the method's ReturnValue alone.
        return InvokeMethod(methodName, inParameters, null)["ReturnValue"]!;
    }
}

public sealed class ManagementObjectSearcher : IDisposable
{
    private const string DmiFolder = "/sys/class/dmi/id";
    private readonly string _query;

    public ManagementObjectSearcher(string queryString) => _query = queryString;

    /// <summary>
    /// Reads only the class after FROM. The select list and any WHERE clause are ignored, and
    /// exactly one object is always returned, where System.Management gives a
    /// ManagementObjectCollection.
    /// </summary>
    public IEnumerable<ManagementObject> Get()
    {
        var cls = Regex.Match(_query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        Dictionary<string, object?> values = cls.ToLowerInvariant() switch
        {
            "win32_operatingsystem" => new()
            {
                ["Caption"] = OsReleaseName(),
                ["Version"] = Environment.OSVersion.Version.ToString(),
            },
            "win32_computersystem" => new()
            {
                ["Manufacturer"] = Dmi("sys_vendor"),
                ["Model"] = Dmi("product_name"),
            },
            "win32_bios" => new()
            {
                ["SerialNumber"] = Dmi("product_serial"),
                ["SMBIOSBIOSVersion"] = Dmi("bios_version"),
            },
            _ => throw new ManagementException("Invalid class " + cls),
        };
        return [new ManagementObject(values)];
    }

    public void Dispose()
    {
    }

    private static string? Dmi(string name)
    {
        try { return File.ReadAllText(Path.Combine(DmiFolder, name)).Trim(); }
        catch { return null; }
    }

    private static string? OsReleaseName()
    {
        try
        {
            var line = File.ReadLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME=", StringComparison.Ordinal));
            return line?["PRETTY_NAME=".Length..].Trim('"');
        }
        catch { return null; }
    }
}
