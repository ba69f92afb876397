/*
 * Declares the immutable message records exchanged between the launcher UI and the host: a ready
 * signal, login, quick-login and verification requests, account and character data, and an auth
 * result. The auth result nests an optional account, an optional SavedAccountDto and an optional
 * verification challenge, so one record covers success, failure and challenge replies.
 */
using System.Collections.Generic;

namespace GarleNo.Launcher.Protocol;

// ---------------------------------------------------------------------------
// Ready — første besked fra launcher (UI)
// ---------------------------------------------------------------------------
public sealed record ReadyPayload(bool Ready);

// ---------------------------------------------------------------------------
// Auth-requests (UI -> host)
// ---------------------------------------------------------------------------
public sealed record LoginRequest(string Identifier, string Password, bool Remember);
/// <summary>
/// Carries only an account id and no password or remember flag.
/// </summary>
public sealed record QuickLoginRequest(string AccountId);
/// <summary>
/// Holds just the code string the UI sends back in answer to a challenge.
/// </summary>
public sealed record VerifyRequest(string Code);

// ---------------------------------------------------------------------------
// Verification — udfordring bag et 202-svar
// ---------------------------------------------------------------------------
public sealed record VerificationDto(string Method, string? EmailHint);

// ---------------------------------------------------------------------------
// Account-DTOs (host -> UI)
// ---------------------------------------------------------------------------
public sealed record CharacterDto(
    int    Slot,
    string Name,
    int    Level,
    int    HeroLevel,
    int    ClassId,
    string Gender
);

/// <summary>
/// Every field is nullable, so a partly filled account is valid. Characters and Avatar default to
/// null and may be left out when constructing; a null Characters list differs from an empty one.
/// </summary>
public sealed record AccountDto(
    string?                  Id,
    string?                  Username,
    string?                  Email,
    int?                     Level,
    string?                  CharacterClass,
    string?                  LastLogin,
    IReadOnlyList<CharacterDto>? Characters = null,
    string?                  Avatar = null
);

// AuthResult — host -> UI
// Ok=true  : Account er udfyldt
// Ok=false : fejlbesked i Error
// Code sat : udfordring — Verification peger på metoden
public sealed record AuthResultPayload(
    bool          Ok,
    AccountDto?   Account,
    string?       Error,
    string?       Code               = null,
    SavedAccountDto? Linked          = null,
    VerificationDto? Verification    = null
);
