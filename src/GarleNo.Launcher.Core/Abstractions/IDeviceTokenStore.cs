namespace GarleNo.Launcher.Core.Abstractions;

/// <summary>
/// Persists the device token issued by <c>POST /accounts/devices</c> on first
/// login. The launcher presents it on subsequent <c>POST /auth/login</c> calls
/// so the server distinguishes it from a brand-new device (which would
/// otherwise be forced through an email-verification mail every time).
/// </summary>
public interface IDeviceTokenStore
{
    /// <summary>
    /// Null means no device token is stored yet, so login proceeds as a new device.
    /// </summary>
    string? Load();
    void Save(string token);
}
