/*
 * Runs the launcher's self-update as three process modes, chosen by the first argument. Bootstrap
 * runs from the installed launcher, copies that image to a hidden worker file in the target
 * directory, and starts the copy in apply mode with the launcher's process ID and its own. Apply,
 * running from the copy, validates the staged plan and payload, waits for both parents to exit,
 * and replaces files while keeping backups. It then starts the installed launcher with a
 * startup-health event and waits for its signal. On success it asks the installed launcher, in
 * cleanup mode, to delete the worker copy once the worker has exited. On failure it stops the new
 * launcher, restores the backups and relaunches the previous launcher with the update check
 * skipped.
 */
using System.Diagnostics;
using System.Text.Json;
using GarleNo.Launcher.Core;

namespace GarleNo.Launcher.Shell.Updating;

public static class LauncherUpdateWorker
{
    public const string ApplySwitch = "--apply-update";
    public const string BootstrapSwitch = "--bootstrap-update";
    public const string CleanupSwitch = "--cleanup-update-worker";
    /// <summary>
    /// Bootstrap names each worker copy with this prefix, a 32-digit GUID and ".exe".
    /// ValidateWorkerCopyPath accepts only that shape.
    /// </summary>
    internal const string WorkerFilePrefix = ".garleno-update-worker-";
    /// <summary>
    /// Limit for each process Apply or cleanup waits on to exit. WaitForLauncherExit throws a
    /// timeout after this.
    /// </summary>
    private static readonly TimeSpan ExitWait = TimeSpan.FromMinutes(2);
    /// <summary>
    /// How long Apply waits for the relaunched launcher to set the health event before rolling
    /// back.
    /// </summary>
    private static readonly TimeSpan StartupHealthTimeout = TimeSpan.FromMinutes(3);
    /// <summary>
    /// How long a killed launcher gets to exit before rollback goes ahead with an error recorded.
    /// </summary>
    private static readonly TimeSpan RollbackStopWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Only the first argument is checked here. Run enforces the argument count and parses the
    /// process IDs.
    /// </summary>
    public static bool IsApplyCommand(string[] args)
    {
        return args.Length > 0 &&
            (args[0].Equals(ApplySwitch, StringComparison.OrdinalIgnoreCase) ||
             args[0].Equals(BootstrapSwitch, StringComparison.OrdinalIgnoreCase) ||
             args[0].Equals(CleanupSwitch, StringComparison.OrdinalIgnoreCase));
    }

    public static int Run(string[] args)
    {
        try
        {
            // Bootstrap form: switch, launcher PID, staging directory, target directory. Both
            // paths are made absolute before use.
            if (args.Length == 4 &&
                args[0].Equals(BootstrapSwitch, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(args[1], out var bootstrapPid) &&
                bootstrapPid > 0)
                return Bootstrap(
                    bootstrapPid,
                    Path.GetFullPath(args[2]),
                    Path.GetFullPath(args[3]));

            // Apply form: switch, launcher PID, bootstrap PID, staging, target. This is the same
            // order Bootstrap puts into the worker's ArgumentList.
            if (args.Length == 5 &&
                args[0].Equals(ApplySwitch, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(args[1], out var pid) &&
                pid > 0 &&
                int.TryParse(args[2], out var parentPid) &&
                parentPid > 0)
                return Apply(pid, parentPid, Path.GetFullPath(args[3]), Path.GetFullPath(args[4]));

            if (args.Length == 4 &&
                args[0].Equals(CleanupSwitch, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(args[1], out var cleanupPid) &&
                cleanupPid > 0)
                return CleanupWorkerCopy(
                    cleanupPid,
                    Path.GetFullPath(args[2]),
                    Path.GetFullPath(args[3]));

            // Exit codes: 0 for success, 2 for arguments that match no form, 1 for any exception a
            // mode throws.
            UpdateLog.Write("Invalid internal update arguments.");
            return 2;
        }
        catch (Exception ex)
        {
            UpdateLog.Write($"Update worker failed: {ex}");
            return 1;
        }
    }

    private static int Bootstrap(int launcherPid, string stagingDirectory, string targetDirectory)
    {
        if (!Directory.Exists(stagingDirectory) || !Directory.Exists(targetDirectory))
            throw new DirectoryNotFoundException("The update staging or target directory does not exist.");

        var installedLauncherPath =
            LauncherUpdatePolicy.ResolveUnderRoot(targetDirectory, LauncherUpdatePolicy.LauncherExecutableName);
        var currentImagePath = Environment.ProcessPath ??
                               throw new InvalidOperationException(
                                   "The bootstrap executable path is unavailable.");
        // Bootstrap must be the installed launcher itself, because it copies its own image to make
        // the worker.
        if (!LauncherUpdatePolicy.PathsEqual(currentImagePath, installedLauncherPath))
            throw new InvalidOperationException(
                "Bootstrap mode must run from the installed launcher image.");

        LauncherUpdateService.CleanupWorkerCopies(targetDirectory);
        var worker = Path.Combine(
            targetDirectory,
            $"{WorkerFilePrefix}{Guid.NewGuid():N}.exe");

        try
        {
            // File.Copy without overwrite throws if the name exists. Given the GUID in the name,
            // that means a collision.
            File.Copy(currentImagePath, worker);
            File.SetAttributes(
                worker,
                File.GetAttributes(worker) | FileAttributes.Hidden | FileAttributes.Temporary);
            // This read handle allows only other readers. No one can open the copy for writing
            // from verification until the worker process has been started.
            using var verified = new FileStream(
                worker,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);

            // Passing Environment.ProcessId makes this bootstrap the worker's bootstrapPid, so
            // Apply also waits for this process to exit before touching files.
            var startInfo = new ProcessStartInfo
            {
                FileName = worker,
                WorkingDirectory = targetDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                ArgumentList =
                {
                    ApplySwitch,
                    launcherPid.ToString(),
                    Environment.ProcessId.ToString(),
                    stagingDirectory,
                    targetDirectory
                }
            };
            using var process = Process.Start(startInfo) ??
                throw new InvalidOperationException("Failed to start the protected update worker.");
            UpdateLog.Write($"Started protected update worker PID {process.Id}.");
            // Bootstrap does not wait for the worker. It exits, and the worker waits for it.
            return 0;
        }
        catch
        {
            // Any failure after the copy deletes the partial worker file before rethrowing. Run
            // then logs it and returns 1.
            ShellActions.TryDelete(worker);
            throw;
        }
    }

    private static int CleanupWorkerCopy(
        int workerPid,
        string workerPath,
        string targetDirectory)
    {
        // A worker PID equal to this process would make the cleanup wait on itself for the full
        // exit timeout.
        if (workerPid == Environment.ProcessId || !Directory.Exists(targetDirectory))
            throw new InvalidOperationException("The worker cleanup command is invalid.");
        var installedLauncherPath =
            LauncherUpdatePolicy.ResolveUnderRoot(targetDirectory, LauncherUpdatePolicy.LauncherExecutableName);
        if (!LauncherUpdatePolicy.PathsEqual(
                Environment.ProcessPath ??
                    throw new InvalidOperationException("The cleanup executable path is unavailable."),
                installedLauncherPath))
        {
            throw new InvalidOperationException(
                "Worker cleanup must run from the installed launcher image.");
        }

        // The path is checked before waiting, so only a correctly named file directly in the
        // target directory can be deleted.
        workerPath = ValidateWorkerCopyPath(workerPath, targetDirectory);
        // Deletion runs only after the worker process has exited or the timeout throws, because a
        // running executable image cannot be deleted on Windows.
        WaitForLauncherExit(workerPid);
        try
        {
            // File.Delete does not throw for a file that is already gone, so a repeated cleanup
            // still returns 0.
            File.Delete(workerPath);
            UpdateLog.Write($"Removed update worker {Path.GetFileName(workerPath)}.");
            return 0;
        }
        catch (Exception exception)
        {
            UpdateLog.Write($"Could not remove update worker {workerPath}: {exception.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Accepts only files directly in the target directory that are named like Bootstrap's copies,
    /// for example ".garleno-update-worker-" + 32 hex digits + ".exe".
    /// </summary>
    private static string ValidateWorkerCopyPath(string workerPath, string targetDirectory)
    {
        // GetFullPath collapses ".." segments first. A path such as target\sub\..\..\x.exe then
        // fails the parent-directory check.
        var fullPath = Path.GetFullPath(workerPath);
        var parent = Path.GetDirectoryName(fullPath);
        var name = Path.GetFileNameWithoutExtension(fullPath);
        if (parent == null ||
            !LauncherUpdatePolicy.PathsEqual(parent, targetDirectory) ||
            !Path.GetExtension(fullPath).Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
            !name.StartsWith(WorkerFilePrefix, StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParseExact(
                name[WorkerFilePrefix.Length..], "N", out _))
        {
            throw new InvalidDataException(
                "The update worker cleanup path is not launcher-owned.");
        }

        return fullPath;
    }

    private static int Apply(
        int launcherPid,
        int bootstrapPid,
        string stagingDirectory,
        string targetDirectory)
    {
        // The three IDs must all be different: Apply must not wait on itself, and the two parents
        // are waited on separately.
        if (launcherPid == Environment.ProcessId ||
            bootstrapPid == Environment.ProcessId ||
            launcherPid == bootstrapPid)
            throw new InvalidOperationException("The update worker received invalid process identities.");
        if (!Directory.Exists(stagingDirectory) || !Directory.Exists(targetDirectory))
            throw new DirectoryNotFoundException("The update staging or target directory does not exist.");
        var installedLauncherPath =
            LauncherUpdatePolicy.ResolveUnderRoot(targetDirectory, LauncherUpdatePolicy.LauncherExecutableName);
        // Apply overwrites the installed launcher file, so it must run from the copy. A null
        // ProcessPath skips this check.
        var currentWorkerPath = Environment.ProcessPath;
        if (currentWorkerPath != null &&
            LauncherUpdatePolicy.PathsEqual(
                currentWorkerPath, installedLauncherPath))
        {
            throw new InvalidOperationException("Apply mode must run from a temporary launcher copy.");
        }

        // The plan is read from the staging directory. JSON that deserializes to null is rejected
        // rather than treated as an empty update.
        var planPath = Path.Combine(stagingDirectory, LauncherUpdateService.PlanFileName);
        var plan = JsonSerializer.Deserialize<LauncherApplyPlan>(
                       File.ReadAllText(planPath), LauncherUpdateService.JsonOptions) ??
                   throw new InvalidDataException("The staged launcher update plan is invalid.");
        var updateVersion = LauncherUpdatePolicy.ParseVersion(plan.Version);
        // The running worker is a copy of the installed launcher, so this assembly version is the
        // installed version that the update must exceed.
        var currentVersion = typeof(LauncherUpdateWorker).Assembly.GetName().Version ??
                             throw new InvalidDataException(
                                 "The current launcher version is unavailable.");
        LauncherUpdatePolicy.EnsureUpgrade(updateVersion, currentVersion);
        var files = LauncherUpdatePolicy.ValidateFiles(plan.Files);
        var payloadDirectory = Path.Combine(stagingDirectory, LauncherUpdateService.PayloadDirectoryName);
        // All plan, version and payload-executable checks finish before waiting. A bad update is
        // rejected before any file in the target directory is touched.
        LauncherUpdateService.VerifyExecutableVersion(
            Path.Combine(payloadDirectory, LauncherUpdatePolicy.LauncherExecutableName),
            updateVersion);

        UpdateLog.Write($"Waiting for launcher PID {launcherPid} and bootstrap PID {bootstrapPid}.");
        WaitForUpdateParentsExit(launcherPid, bootstrapPid);
        // Records each committed file in commit order. RollBack walks it in reverse, and it also
        // owns the backup streams.
        var applied = new List<AppliedFile>();
        var backupDirectory = Path.Combine(stagingDirectory, "backup");
        // The backup directory is emptied first because ApplyFile creates each backup with
        // FileMode.CreateNew, which would throw on a leftover file.
        LauncherUpdateService.TryDeleteDirectory(backupDirectory);
        Directory.CreateDirectory(backupDirectory);
        Process? restarted = null;
        try
        {
            // Commit the executable last. If any data/runtime file fails, the current
            // launcher remains intact. If the new launcher fails to stay alive, it
            // silently restores these files and relaunches the previous executable.
            foreach (var file in files.OrderBy(
                         static file => file.Path.Equals(
                             LauncherUpdatePolicy.LauncherExecutableName, StringComparison.OrdinalIgnoreCase)
                             ? 1 : 0)) ApplyFile(file, payloadDirectory, targetDirectory, backupDirectory, applied);
            UpdateLog.Write($"Applied launcher update {plan.Version}; relaunching.");
            // The event exists before the launcher starts, so its name can go on the command line.
            // The using keeps this handle open for the whole wait, which lets the launcher's
            // OpenExisting succeed.
            using var startupHealth = LauncherUpdateHealth.CreateWaitHandle(out var healthEvent);
            restarted = StartLauncher(installedLauncherPath, targetDirectory, healthEvent);
            WaitForHealthyStartup(restarted, startupHealth, StartupHealthTimeout);
            // Cleanup of the worker copy is requested only after the new launcher reports healthy.
            TryScheduleWorkerDeletion(installedLauncherPath, targetDirectory);
            // Backup streams live inside the staging directory and are closed before that
            // directory is deleted.
            DisposeBackups(applied);
            LauncherUpdateService.TryDeleteDirectory(stagingDirectory);
            UpdateLog.Write("Launcher update completed.");
            return 0;
        }
        catch (Exception exception)
        {
            UpdateLog.Write($"Update did not relaunch successfully: {exception.Message}. Rolling back.");
            // Runs before rollback so the new launcher no longer holds the files being restored.
            // restarted is still null when the failure came before StartLauncher.
            var stopError = TryStopLauncherForRollback(restarted);
            var errors = RollBack(applied);
            // A stop failure is listed first, ahead of any per-file restore errors.
            if (stopError != null)
                errors.Insert(0, stopError);
            DisposeBackups(applied);
            // With any rollback error, the previous launcher is not restarted, so a partly
            // restored install is never launched.
            if (errors.Count > 0)
            {
                UpdateLog.Write($"Rollback errors: {string.Join(" | ", errors)}");
            }
            else
            {
                try
                {
                    // The skip switch makes the relaunched launcher's ShouldSkipUpdateCheck return
                    // true. No health event is passed and this start is not waited on.
                    StartLauncher(installedLauncherPath, targetDirectory, skipUpdateCheck: true);
                    TryScheduleWorkerDeletion(installedLauncherPath, targetDirectory);
                    UpdateLog.Write("Relaunched the previous launcher after rollback.");
                }
                catch (Exception relaunchException)
                {
                    UpdateLog.Write($"Could not relaunch the previous launcher: {relaunchException.Message}");
                }
            }

            // Returns 1 even when rollback and relaunch succeed, because the update itself failed.
            return 1;
        }
        finally
        {
            restarted?.Dispose();
            // Disposal repeats here on purpose: closing a FileStream twice is harmless, and the
            // finally also covers exits that skip the catch.
            DisposeBackups(applied);
        }
    }

    private static void WaitForLauncherExit(int pid)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process with that ID is running.
            // That exception is swallowed, so an already exited parent counts as exited.
            using var process = Process.GetProcessById(pid);
            if (!process.WaitForExit((int)ExitWait.TotalMilliseconds))
                throw new TimeoutException($"Launcher PID {pid} did not exit within {ExitWait}.");
        }
        catch (ArgumentException)
        {
        }
    }

    private static void WaitForUpdateParentsExit(int launcherPid, int bootstrapPid)
    {
        WaitForLauncherExit(launcherPid);
        WaitForLauncherExit(bootstrapPid);
    }

    private static void WaitForHealthyStartup(
        Process process,
        EventWaitHandle startupHealth,
        TimeSpan timeout)
    {
        // Polls in slices of at most 250 ms so an early exit of the launcher is noticed without
        // waiting out the full timeout. For example, with 100 ms left the last wait is 100 ms.
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < timeout)
        {
            if (process.HasExited)
            {
                throw new InvalidOperationException(
                    $"The updated launcher exited during startup (exit code {process.ExitCode}).");
            }

            var remaining = timeout - stopwatch.Elapsed;
            var waitTime = remaining < TimeSpan.FromMilliseconds(250)
                ? remaining
                : TimeSpan.FromMilliseconds(250);
            if (startupHealth.WaitOne(waitTime))
            {
                // A launcher that has already exited when the signal is seen is still treated as a
                // failed start.
                if (process.HasExited)
                {
                    throw new InvalidOperationException(
                        "The updated launcher exited while reporting startup health " +
                        $"(exit code {process.ExitCode}).");
                }

                UpdateLog.Write("Updated launcher reported a healthy startup.");
                return;
            }
        }

        throw new TimeoutException(
            $"The updated launcher did not report healthy startup within {timeout}.");
    }

    private static string? TryStopLauncherForRollback(Process? process)
    {
        if (process == null)
            return null;
        try
        {
            if (!process.HasExited)
            {
                // Kills the whole process tree, then allows up to ten seconds for the exit. A
                // timeout becomes an error message rather than an exception.
                process.Kill(entireProcessTree: true);
                if (!process.WaitForExit((int)RollbackStopWait.TotalMilliseconds))
                {
                    return
                        $"Updated launcher PID {process.Id} did not stop before rollback.";
                }
            }

            return null;
        }
        catch (Exception exception)
        {
            // All stop failures come back as text so rollback still runs.
            return $"Could not stop the updated launcher before rollback: {exception.Message}";
        }
    }

    private static void ApplyFile(
        LauncherUpdateFile file,
        string payloadDirectory,
        string targetDirectory,
        string backupDirectory,
        List<AppliedFile> applied)
    {
        // The payload stream stays open until this method returns, that is, past the move that
        // commits the file.
        var source = LauncherUpdatePolicy.ResolveUnderRoot(payloadDirectory, file.Path);
        // Keep the verified payload open through the move so it cannot be rewritten
        // after validation.
        using var verifiedSource = OpenVerifiedPayload(file, source);
        var destination = LauncherUpdatePolicy.ResolveUnderRoot(targetDirectory, file.Path);
        var backup = LauncherUpdatePolicy.ResolveUnderRoot(backupDirectory, file.Path);
        // Both parent directories are created because plan paths may name files in subfolders that
        // do not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);

        var existed = File.Exists(destination);
        // The temp file sits beside the destination, so the final File.Move stays within one
        // directory on the same volume.
        var temp = destination + $".update-{Guid.NewGuid():N}.tmp";
        FileStream? oldBackup = null;
        try
        {
            if (existed)
            {
                using var oldFile = new FileStream(
                    destination, FileMode.Open, FileAccess.Read, FileShare.Read, StreamDefaults.BufferSize,
                    FileOptions.SequentialScan);
                // The backup stream is kept open for reading and writing, with others allowed only
                // to read. Its position is reset to zero so RollBack can copy it back without
                // reopening it.
                oldBackup = new FileStream(
                    backup, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, StreamDefaults.BufferSize,
                    FileOptions.SequentialScan);
                oldFile.CopyTo(oldBackup);
                oldBackup.Flush(flushToDisk: true);
                oldBackup.Position = 0;
            }

            using (var temporaryFile = new FileStream(
                       temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, StreamDefaults.BufferSize,
                       FileOptions.SequentialScan))
            {
                verifiedSource.CopyTo(temporaryFile);
                temporaryFile.Flush(flushToDisk: true);
            }

            // The entry is recorded before the move, so a failed move is still covered by
            // rollback. Setting oldBackup to null hands the stream's ownership to the applied
            // list.
            applied.Add(new AppliedFile(destination, oldBackup, existed));
            oldBackup = null;
            File.Move(temp, destination, overwrite: true);
            UpdateLog.Write($"Updated {file.Path}.");
        }
        finally
        {
            // Disposes the backup only when it was not handed to the list, meaning a failure
            // happened before the record was added.
            oldBackup?.Dispose();
            // After a successful move the temp name no longer exists, so this only removes
            // leftovers from a failed copy.
            ShellActions.TryDelete(temp);
        }
    }

    private static FileStream OpenVerifiedPayload(LauncherUpdateFile file, string source)
    {
        // The stream is opened before verification and allows only readers. The hashed bytes are
        // therefore the ones ApplyFile copies.
        var verifiedSource = new FileStream(
            source,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            StreamDefaults.BufferSize,
            FileOptions.SequentialScan);
        try
        {
            LauncherUpdateService.VerifyFileAsync(source, file.Size, file.Sha256, CancellationToken.None)
                .GetAwaiter().GetResult();
            // Only the launcher executable gets a signature check, and only when a publisher
            // thumbprint is configured.
            if (file.Path.Equals(LauncherUpdatePolicy.LauncherExecutableName, StringComparison.OrdinalIgnoreCase))
            {
                var thumbprint = LauncherDefaults.PublisherCertificateThumbprint;
                if (!string.IsNullOrEmpty(thumbprint))
                    LauncherSignatureVerifier.Verify(source, thumbprint);
            }

            // Verification reads the file by path, and this reset makes sure the copy in ApplyFile
            // starts at the first byte.
            verifiedSource.Position = 0;
            return verifiedSource;
        }
        catch
        {
            verifiedSource.Dispose();
            throw;
        }
    }

    private static List<string> RollBack(List<AppliedFile> applied)
    {
        var errors = new List<string>();
        // Restores files in reverse commit order. A failure on one file is recorded and the loop
        // moves on to the rest.
        for (var index = applied.Count - 1; index >= 0; index--)
        {
            var item = applied[index];
            try
            {
                // A file that did not exist before the update is removed rather than restored.
                if (!item.Existed)
                {
                    File.Delete(item.Destination);
                    continue;
                }

                if (item.Backup == null)
                    throw new FileNotFoundException("Update backup is missing.");
                // The backup is written to a temp file and moved over the destination, so a failed
                // copy never leaves a half-written destination.
                var restoreTemp = item.Destination + $".rollback-{Guid.NewGuid():N}.tmp";
                try
                {
                    item.Backup.Position = 0;
                    using (var restored = new FileStream(
                               restoreTemp, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                               StreamDefaults.BufferSize, FileOptions.SequentialScan))
                    {
                        item.Backup.CopyTo(restored);
                        restored.Flush(flushToDisk: true);
                    }

                    File.Move(restoreTemp, item.Destination, overwrite: true);
                }
                finally
                {
                    ShellActions.TryDelete(restoreTemp);
                }
            }
            catch (Exception exception)
            {
                errors.Add($"{item.Destination}: {exception.Message}");
            }
        }

        return errors;
    }

    private static void DisposeBackups(IEnumerable<AppliedFile> applied)
    {
        foreach (var item in applied)
            item.Backup?.Dispose();
    }

    private sealed record AppliedFile(string Destination, FileStream? Backup, bool Existed);

    /// <summary>
    /// Checks that this process really is a worker copy before asking the installed launcher to
    /// delete it. Any failure is only logged, so a successful update or rollback is not undone.
    /// </summary>
    private static void TryScheduleWorkerDeletion(string launcherPath, string targetDirectory)
    {
        try
        {
            var workerPath = Environment.ProcessPath ??
                             throw new InvalidOperationException(
                                 "The worker executable path is unavailable.");
            ValidateWorkerCopyPath(workerPath, targetDirectory);
            var startInfo = new ProcessStartInfo
            {
                FileName = launcherPath,
                WorkingDirectory = targetDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                ArgumentList =
                {
                    CleanupSwitch,
                    Environment.ProcessId.ToString(),
                    workerPath,
                    targetDirectory
                }
            };
            using var process = Process.Start(startInfo) ??
                throw new InvalidOperationException("Failed to start worker cleanup mode.");
            UpdateLog.Write($"Scheduled worker cleanup with PID {process.Id}.");
        }
        catch (Exception exception)
        {
            UpdateLog.Write($"Could not schedule worker cleanup: {exception.Message}");
        }
    }

    private static Process StartLauncher(
        string launcherPath,
        string workingDirectory,
        string? startupHealthEvent = null,
        bool skipUpdateCheck = false)
    {
        // Unlike the worker and cleanup starts, the launcher is started through the shell, with
        // its own window.
        var startInfo = new ProcessStartInfo
        {
            FileName = launcherPath,
            WorkingDirectory = workingDirectory,
            UseShellExecute = true
        };
        if (startupHealthEvent != null)
        {
            startInfo.ArgumentList.Add(LauncherUpdateHealth.StartupHealthSwitch);
            startInfo.ArgumentList.Add(startupHealthEvent);
        }

        if (skipUpdateCheck)
            startInfo.ArgumentList.Add(LauncherUpdateHealth.SkipUpdateSwitch);
        return Process.Start(startInfo) ??
            throw new InvalidOperationException("Windows did not start the launcher process.");
    }
}
