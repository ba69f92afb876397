/*
 * Keeps saved login sessions, keyed by account id, as JSON in one DPAPI-protected file for the
 * current user. LoadAll decrypts and parses that file, and treats it as an empty set if it is
 * missing, undecryptable or malformed, or if reading it throws an IOException. Persist serializes,
 * protects and writes the whole dictionary. Save rewrites the file with only the given session,
 * its access token blanked, so at most one account stays stored.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Abstractions;

namespace GarleNo.Launcher.Infrastructure;

[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore : ITokenStore
{
    public void Save(StoredSession session)
    {
        // Starting from a fresh dictionary drops every other account: saving account 7 after
        // account 3 leaves only 7.
        var sessions = new Dictionary<long, StoredSession>();
        // The device no longer keeps the bearer token. Persisting an old access token
        // for an offline cold start is unnecessary credential expansion.
        var stored = session with { AccessToken = string.Empty };
        sessions[stored.AccountId] = stored;
        Persist(sessions);
    }

    public StoredSession? Load(long accountId) => LoadAll().GetValueOrDefault(accountId);

    public void Remove(long accountId)
    {
        var sessions = LoadAll();
        // Removing an unknown id leaves the file untouched.
        if (sessions.Remove(accountId))
            Persist(sessions);
    }

    /// <summary>Returns the only saved account, upgrading older multi-account vaults.</summary>
    public long? LinkedAccountId()
    {
        var sessions = LoadAll();
        if (sessions.Count > 1)
        {
            Persist([]);
            return null;
        }
        // Casting to long? makes an empty vault yield null rather than 0.
        return sessions.Keys.Cast<long?>().FirstOrDefault();
    }

    static Dictionary<long, StoredSession> LoadAll()
    {
        if (!File.Exists(LauncherPaths.Sessions))
            return [];

        try
        {
            var protectedBytes = File.ReadAllBytes(LauncherPaths.Sessions);
            var json = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Dictionary<long, StoredSession>>(json) ?? [];
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException)
        {
            return [];
        }
    }

    static void Persist(Dictionary<long, StoredSession> sessions)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(sessions);
        var protectedBytes = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        AtomicFile.Write(LauncherPaths.Sessions, protectedBytes);
    }
}
