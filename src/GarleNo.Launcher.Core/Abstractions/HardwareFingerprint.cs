namespace GarleNo.Launcher.Core.Abstractions;

/// <summary>This device's id: the machine id and the first network adapter's address.</summary>
public sealed record HardwareFingerprint(string MachineId, string Mac)
{
    /// <summary>URL-encoded query parameters, appended as they are.</summary>
    public string Query => $"machineId={Uri.EscapeDataString(MachineId)}&mac={Uri.EscapeDataString(Mac)}";
}
