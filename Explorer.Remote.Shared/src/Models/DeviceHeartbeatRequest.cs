/*
 * Mutable device status report whose defaults assume an online device allowing remote access.
 */
using Explorer.Remote.Shared.Enums;

namespace Explorer.Remote.Shared.Models;

public class DeviceHeartbeatRequest
{
    public DeviceStatus Status { get; set; } = DeviceStatus.Online;
    public string? LocalIpAddress { get; set; }
    public bool IsRemoteAccessEnabled { get; set; } = true;
}
