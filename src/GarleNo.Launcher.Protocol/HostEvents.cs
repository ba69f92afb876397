namespace GarleNo.Launcher.Protocol;

/// <summary>
/// Event payloads the .NET host emits to the front: patch progress, game
/// status, game errors and hardware status.
/// </summary>
public sealed record PatchProgressPayload(
    string Phase,
    double Percent,
    string CurrentFile,
    int FilesDone,
    int FilesTotal,
    double BytesPerSecond,
    string? Error = null
);

/// <summary>Whether the game is running for an account.</summary>
public sealed record GameStatusPayload(
    string AccountId,
    bool Running
);

/// <summary>A game error code with optional detail.</summary>
public sealed record GameErrorPayload(
    string Code,
    string? Detail = null
);

/// <summary>Hardware ban status.</summary>
public sealed record HardwareStatusPayload(bool Banned);

/// <summary>
/// Snapshot of the .NET host's settings. GameClientPath is a plain nullable
/// string. Language is the .NET host's currently-recorded locale.
/// </summary>
public sealed record SettingsPayload(
    string? GameClientPath,
    GameConfigDto? Game = null,
    string? Language = null
);

/// <summary>
/// JSON DTO for the game configuration.
/// </summary>
public sealed record GameConfigDto(
    bool FullScreen,
    int Resolution,
    bool TrueColor,
    bool Effects,
    bool Music,
    bool Sound3D,
    bool OpenGl,
    int Fps
);
/// <summary>
/// Lightweight account metadata for the .NET recents list.
/// </summary>
public sealed record SavedAccountDto(
    string Id,
    string Username,
    string Avatar,
    string? Nameplate = null
);
