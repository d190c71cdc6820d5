/*
 * TURN server URIs with login credentials, lifetime in seconds, and UTC expiry.
 */
namespace Explorer.Remote.Shared.Models;

public record TurnCredentialsDto(
    string[] Uris,
    string Username,
    string Password,
    int TtlSeconds,
    DateTime ExpiresAtUtc);
