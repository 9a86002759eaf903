/*
 * Gives the machine-wide data folders for agent settings and licensing, rebuilt on each access,
 * and the process start time in UTC, captured once when the class first loads.
 */
using System.Diagnostics;

namespace LorviRa;

public static class AgentConstants
{
    public static string ConfigDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VELTEREN", "SecurityAgent");

    public static string LicensingDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VELTEREN", "Licensing");

    public static readonly DateTime ProcessStartedUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime();
}
