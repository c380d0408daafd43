/*
 * Request and response records for registration, login, device pairing and credential changes;
 * sign-in and pairing requests carry a client-supplied device id and name, and responses return a
 * token or pairing code with a UTC expiry.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenlelix.Contracts;

public sealed record RegisterRequest(
    string Email,
    string Password,
    Guid DeviceId,
    string DeviceName,
    string? Platform = null);

public sealed record LoginRequest(
    string Email,
    string Password,
    Guid DeviceId,
    string DeviceName,
    string? Platform = null);

public sealed record AuthResponse(
    string Token,
    DateTime ExpiresAtUtc,
    Guid UserId,
    string Email,
    Guid DeviceId);

public sealed record PairingCodeResponse(
    string Code,
    DateTime ExpiresAtUtc);

public sealed record PairClaimRequest(
    string Code,
    Guid DeviceId,
    string DeviceName,
    string? Platform = null);

/// <summary>
/// CurrentPassword travels beside the replacement Email and Password values.
/// </summary>
public sealed record ChangeCredentialsRequest(
    string Email,
    string Password,
    string CurrentPassword);
