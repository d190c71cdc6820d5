/*
 * Immutable snapshot of one device: identity, software versions, status, remote-access flags, last
 * UTC contact.
 */
using Explorer.Remote.Shared.Enums;

namespace Explorer.Remote.Shared.Models;

public record DeviceDto(
    string DeviceId,
    string MachineName,
    string OsVersion,
    string AgentVersion,
    DeviceStatus Status,
    bool IsRemoteAccessEnabled,
    bool IsUnattendedConfigured,
    DateTime LastSeenAtUtc);
