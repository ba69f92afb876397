/*
 * Record pairing an account's id, username and email with its access and refresh tokens.
 */
namespace GarleNo.Launcher.Core.Abstractions;

public sealed record StoredSession(
    long AccountId, string Username, string Email,
    string AccessToken, string RefreshToken);
