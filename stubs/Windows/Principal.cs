// Stand-in for Windows accounts (System.Security.Principal), compiled into the agent only when it
// is not built on Windows. NTAccount.Translate looks the account's name (the part after '\', in any
// case) up in /etc/passwd and gives S-1-22-1-<uid>; an unknown account throws
// IdentityNotMappedException.
namespace System.Security.Principal;

public sealed class NTAccount
{
    private readonly string _name;

    public NTAccount(string name) => _name = name;

    public SecurityIdentifier Translate(Type targetType)
    {
        var leaf = _name[(_name.LastIndexOf('\\') + 1)..];
        foreach (var line in File.ReadLines("/etc/passwd"))
        {
            var fields = line.Split(':');
            if (fields.Length > 2 && fields[0].Equals(leaf, StringComparison.OrdinalIgnoreCase))
                return new SecurityIdentifier("S-1-22-1-" + fields[2]);
        }
        throw new IdentityNotMappedException("Some or all identity references could not be translated: " + _name);
    }
}

public sealed class SecurityIdentifier
{
    public SecurityIdentifier(string value) => Value = value;

    public string Value { get; }
}

public sealed class IdentityNotMappedException : SystemException
{
    public IdentityNotMappedException(string message) : base(message)
    {
    }
}
