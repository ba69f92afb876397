namespace GarleNo.Launcher.Core.Abstractions;

/// <summary>
/// Persists per-account JWT pairs to the local profile. Tokens are keyed by
/// account ID and reference the active account via AccountId in the launcher.
/// </summary>
public interface ITokenStore
{
    void Save(StoredSession session);
    /// <summary>
    /// Null when no session is stored for that account id.
    /// </summary>
    StoredSession? Load(long accountId);
    void Remove(long accountId);
    long? LinkedAccountId();
}
