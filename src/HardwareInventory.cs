/*
 * Gathers machine facts from WMI and the active network interfaces into a flat string dictionary
 * and derives a hardware_hash from some of them. Every lookup swallows its own errors and returns
 * null, so a fact that cannot be read is present with a null value.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace LorviRa;

public static class HardwareInventory
{
    public static Dictionary<string, string?> Collect()
    {
        var h = new Dictionary<string, string?>
        {
            ["hostname"] = Environment.MachineName,
            ["manufacturer"] = Wmi("Win32_ComputerSystem", "Manufacturer"),
            ["model"] = Wmi("Win32_ComputerSystem", "Model"),
            ["serial_number"] = Wmi("Win32_BIOS", "SerialNumber"),
            ["bios_version"] = Wmi("Win32_BIOS", "SMBIOSBIOSVersion"),
            ["windows_edition"] = Wmi("Win32_OperatingSystem", "Caption"),
            ["windows_version"] = Wmi("Win32_OperatingSystem", "Version"),
            ["ip_address"] = FirstIpv4(),
            ["mac_address"] = FirstMac(),
        };
        // Example: serial "abc", host "pc1" and MAC "00:1A:2B:3C:4D:5E" give
        // "ABC|PC1|00:1A:2B:3C:4D:5E". Missing parts become empty, as in "|PC1|". The SHA-256 is
        // emitted as 64 lowercase hex characters and changes if any of the three parts changes.
        var seed = string.Join('|',
            (h["serial_number"] ?? "").ToUpperInvariant(),
            Environment.MachineName.ToUpperInvariant(),
            (h["mac_address"] ?? "").ToUpperInvariant());
        h["hardware_hash"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
        return h;
    }

    /// <summary>
    /// Returns the first non-blank value across all instances, skipping the placeholder text, and
    /// cuts it to 190 characters; any WMI error gives null.
    /// </summary>
    private static string? Wmi(string cls, string prop)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}");
            foreach (ManagementObject mo in searcher.Get())
            {
                var v = mo[prop]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(v) && v != "To be filled by O.E.M.")
                    return v.Length > 190 ? v[..190] : v;
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Takes the first IPv4 address of the first interface that is up and not loopback, in
    /// enumeration order.
    /// </summary>
    private static string? FirstIpv4()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        return addr.Address.ToString();
                }
            }
        }
        catch { }

        return null;
    }

    private static string? FirstMac()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                // PhysicalAddress gives bare hex digits, which are joined in pairs with colons,
                // for example "001A2B3C4D5E" becomes "00:1A:2B:3C:4D:5E". Empty and all-zero
                // addresses are skipped.
                var mac = nic.GetPhysicalAddress()?.ToString();
                if (!string.IsNullOrWhiteSpace(mac) && mac != "000000000000")
                    return string.Join(':', Enumerable.Range(0, mac.Length / 2)
                        .Select(i => mac.Substring(i * 2, 2)));
            }
        }
        catch { }

        return null;
    }
}
