/*
 * Returns the assigned device ID, its API key, and UTC registration time.
 */
namespace Explorer.Remote.Shared.Models;

public record DeviceRegistrationResponse(
    string DeviceId,
    string DeviceApiKey,
    DateTime RegisteredAtUtc);
