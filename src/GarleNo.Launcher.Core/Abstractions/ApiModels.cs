/*
 * Immutable records for launcher API payloads: an account with an optional character list, a login
 * result that can carry tokens, a verification step or a rejection, and site settings and account
 * appearance.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarleNo.Launcher.Core.Abstractions;

/// <summary>
/// ClassId is read from and written to the JSON property named class, not its own name.
/// </summary>
public sealed record ApiCharacter(
    int Slot, string Name, int Level, int HeroLevel,
    [property: JsonPropertyName("class")] int ClassId, int Gender);

public sealed record ApiAccount(
    long Id, string Name, string Email,
    IReadOnlyList<ApiCharacter>? Characters = null);

public sealed record ApiLoginVerification(
    string? Ticket, string? Method, string? EmailHint);

/// <summary>
/// Accepted is a reply with success but no account, such as a resent code.
/// </summary>
public sealed record ApiLoginResult(
    bool Ok, string? Error, ApiAccount? Account,
    string? AccessToken, string? RefreshToken,
    bool Rejected = false, string? Code = null,
    ApiLoginVerification? Verification = null, bool Accepted = false);

public sealed record SiteSettings(string Season, bool MaintenanceMode);

public sealed record AccountLook(string Avatar, string Nameplate);
