/*
 * Machine details for registration; strings default to empty, while the PEM public key is
 * optional.
 */
namespace Explorer.Remote.Shared.Models;

public class DeviceRegistrationRequest
{
    public string MachineName { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string AgentVersion { get; set; } = string.Empty;
    public string? PublicKeyPem { get; set; }
}
