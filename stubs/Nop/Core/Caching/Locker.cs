// Stand-in of nopCommerce's locker (Nop.Core.Caching): named locks with expiry, heartbeat and cancel, held in this process.
using System.Collections.Concurrent;

namespace Nop.Core.Caching;

/// <summary>Named locks that keep a long task to one runner at a time.</summary>
public interface ILocker
{
    /// <summary>
    /// Runs the action under the lock <paramref name="key"/> unless another runner holds it; while the action runs the
    /// lock is renewed every <paramref name="heartbeatInterval"/>, and a cancel of the task cancels the token source.
    /// </summary>
    Task RunWithHeartbeatAsync(string key, TimeSpan expirationTime, TimeSpan heartbeatInterval,
        Func<CancellationToken, Task> action, CancellationTokenSource cancellationTokenSource = default);

    /// <summary>Asks the task that holds the lock <paramref name="key"/> to stop.</summary>
    Task CancelTaskAsync(string key, TimeSpan expirationTime);

    /// <summary>Whether a task holds the lock <paramref name="key"/>.</summary>
    Task<bool> IsTaskRunningAsync(string key);
}

/// <summary>Locks kept in memory, shared by every scope of the process.</summary>
public class Locker : ILocker
{
    protected class LockState
    {
        public DateTime ExpiresUtc { get; set; }

        public bool CancelRequested { get; set; }

        public CancellationTokenSource Source { get; init; }
    }

    protected static readonly ConcurrentDictionary<string, LockState> _locks = new();
    protected static readonly object _sync = new();

    public virtual async Task RunWithHeartbeatAsync(string key, TimeSpan expirationTime, TimeSpan heartbeatInterval,
        Func<CancellationToken, Task> action, CancellationTokenSource cancellationTokenSource = default)
    {
        var source = cancellationTokenSource ?? new CancellationTokenSource();
        var state = new LockState { ExpiresUtc = DateTime.UtcNow.Add(expirationTime), Source = source };

        lock (_sync)
        {
            if (_locks.TryGetValue(key, out var held) && held.ExpiresUtc > DateTime.UtcNow)
                return;
            _locks[key] = state;
        }

        using var heartbeatStop = new CancellationTokenSource();
        var heartbeat = Task.Run(async () =>
        {
            while (!heartbeatStop.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(heartbeatInterval, heartbeatStop.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                lock (_sync)
                {
                    if (state.CancelRequested)
                        Cancel(state);
                    else
                        state.ExpiresUtc = DateTime.UtcNow.Add(expirationTime);
                }
            }
        });

        try
        {
            await action(source.Token);
        }
        finally
        {
            heartbeatStop.Cancel();
            await heartbeat;

            lock (_sync)
            {
                if (_locks.TryGetValue(key, out var held) && ReferenceEquals(held, state))
                    _locks.TryRemove(key, out _);
            }

            if (cancellationTokenSource == null)
                source.Dispose();
        }
    }

    public virtual Task CancelTaskAsync(string key, TimeSpan expirationTime)
    {
        lock (_sync)
        {
            if (_locks.TryGetValue(key, out var state) && state.ExpiresUtc > DateTime.UtcNow)
            {
                state.CancelRequested = true;
                state.ExpiresUtc = DateTime.UtcNow.Add(expirationTime);
                Cancel(state);
            }
        }

        return Task.CompletedTask;
    }

    public virtual Task<bool> IsTaskRunningAsync(string key) =>
        Task.FromResult(_locks.TryGetValue(key, out var state) && state.ExpiresUtc > DateTime.UtcNow);

    protected static void Cancel(LockState state)
    {
        try
        {
            state.Source.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // the task has ended and disposed its token source
        }
    }
}
