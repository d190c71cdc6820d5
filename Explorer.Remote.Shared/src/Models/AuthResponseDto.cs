/*
 * Carries issued access and refresh tokens, their UTC expiry, and user identity.
 */
namespace Explorer.Remote.Shared.Models;

public record AuthResponseDto(
    string Token,
    string RefreshToken,
    DateTime ExpiresAtUtc,
    string Username,
    string Role);
