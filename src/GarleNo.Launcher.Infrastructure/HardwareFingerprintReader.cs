using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using GarleNo.Launcher.Core.Abstractions;
using Microsoft.Win32;

namespace GarleNo.Launcher.Infrastructure;

[SupportedOSPlatform("windows")]
public static class HardwareFingerprintReader
{
    /// <summary>
    /// This device's id: Windows' machine id and the first running network adapter's address.
    /// Throws <see cref="IOException"/>, <see cref="UnauthorizedAccessException"/> or
    /// <see cref="NetworkInformationException"/> when they cannot be read.
    /// </summary>
    public static HardwareFingerprint Read()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")
            ?? throw new IOException("The machine id is not in the registry.");
        var machineId = key.GetValue("MachineGuid") as string
            ?? throw new IOException("The machine id is not in the registry.");
        var adapter = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(nic => nic.GetPhysicalAddress().ToString())
            .FirstOrDefault(mac => mac.Length > 0) ?? string.Empty;
        return new HardwareFingerprint(machineId, adapter);
    }
}
