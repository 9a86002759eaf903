namespace LorviRa;

/// <summary>What the desktop app hands over after login: its token and the dashboard it talks to.</summary>
public sealed class AgentSession
{
    public string AccessToken { get; set; } = "";
    public string DeviceUuid { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public string? AppVersion { get; set; }
}
