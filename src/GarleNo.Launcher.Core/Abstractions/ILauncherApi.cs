using GarleNo.Launcher.Protocol;

namespace GarleNo.Launcher.Core.Abstractions;

public interface ILauncherApi
{
    /// <summary>
    /// May return a ticket instead of tokens when an emailed code is required; finish with
    /// VerifyLoginAsync.
    /// </summary>
    Task<ApiLoginResult> LoginAsync(string identifier, string password, CancellationToken ct);
    /// <summary>
    /// Takes the account id that stored sessions are keyed by, alongside the refresh token.
    /// </summary>
    Task<ApiLoginResult> RefreshAsync(long accountId, string refreshToken, CancellationToken ct);

    /// <summary>
    /// Completes the two-factor flow: redeems the short-lived ticket the
    /// launcher received from LoginAsync along with the emailed code.
    /// </summary>
    Task<ApiLoginResult> VerifyLoginAsync(string ticket, string code, CancellationToken ct);

    /// <summary>
    /// Reissues the login code for an active ticket.
    /// </summary>
    Task<ApiLoginResult> ResendLoginCodeAsync(string ticket, CancellationToken ct);
    /// <summary>
    /// This play token is what IGameClientLauncher.LaunchAsync passes on when starting the client.
    /// </summary>
    Task<string> GetPlayTokenAsync(string accessToken, string language, HardwareFingerprint hardware, CancellationToken ct);

    /// <summary>
    /// Pre-flight check: asks the server if the supplied hardware fingerprint
    /// is hard-banned, so the launcher can block login BEFORE auth and show the
    /// reason. Throws nothing on a non-match (returns false).
    /// </summary>
    Task<bool> IsHardwareBannedAsync(string accessToken, HardwareFingerprint hardware, CancellationToken ct);
    Task<IReadOnlyList<NewsItemDto>> GetNewsAsync(string language, CancellationToken ct);
    Task<SiteSettings> GetSiteSettingsAsync(CancellationToken ct);

    /// <summary>
    /// Returns the account's current in-game appearance (hair, eye, camera
    /// transform). Helper-grade accounts may load any account id; regular
    /// users only their own. Throws HttpRequestException on 401/403.
    /// </summary>
    Task<AccountLook> GetLookAsync(long accountId, CancellationToken ct);
}
