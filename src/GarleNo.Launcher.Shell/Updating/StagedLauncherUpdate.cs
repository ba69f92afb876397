namespace GarleNo.Launcher.Shell.Updating;

/// <summary>A newer launcher build, downloaded and verified into its staging folder.</summary>
public sealed record StagedLauncherUpdate(string Version, string StagingDirectory);
