namespace GarleNo.Launcher.Core.Patching;

/// <summary>
/// Holds downloads while paused. <see cref="Transfers"/> is cancelled by a pause, so running
/// downloads abort; resume hands out a fresh one.
/// </summary>
public sealed class PauseGate
{
    private readonly Lock _gate = new();
    private TaskCompletionSource _resumed = Open();
    private CancellationTokenSource _transfers = new();

    public bool IsPaused
    {
        get { using (_gate.EnterScope()) return !_resumed.Task.IsCompleted; }
    }

    public CancellationToken Transfers
    {
        get { using (_gate.EnterScope()) return _transfers.Token; }
    }

    public void Pause()
    {
        CancellationTokenSource running;
        using (_gate.EnterScope())
        {
            if (!_resumed.Task.IsCompleted) return;
            _resumed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            running = _transfers;
        }
        // Outside the lock: cancellation runs the aborting downloads' callbacks inline.
        running.Cancel();
    }

    public void Resume()
    {
        using (_gate.EnterScope())
        {
            if (_resumed.Task.IsCompleted) return;
            _transfers = new CancellationTokenSource();
            _resumed.TrySetResult();
        }
    }

    public Task WaitWhilePausedAsync(CancellationToken ct)
    {
        using (_gate.EnterScope()) return _resumed.Task.WaitAsync(ct);
    }

    private static TaskCompletionSource Open()
    {
        var open = new TaskCompletionSource();
        open.SetResult();
        return open;
    }
}
