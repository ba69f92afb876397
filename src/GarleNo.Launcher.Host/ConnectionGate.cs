namespace GarleNo.Launcher.Host;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Gates incoming Bridge connections. A request must (a) carry an origin and (b) carry
/// the per-launch token, which proves the request came from a launcher-spawned (i.e.
/// trusted) process. The token is compared in constant time so it can't be guessed via timing.
/// </summary>
public static class ConnectionGate
{
    /// <summary>
    /// A null token is rejected before encoding; byte arrays of different lengths compare unequal,
    /// so a wrong-length token never matches.
    /// </summary>
    public static bool Allows(string origin, string? token, string expectedToken) =>
        !string.IsNullOrEmpty(origin) && token is not null &&
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(expectedToken));
}
