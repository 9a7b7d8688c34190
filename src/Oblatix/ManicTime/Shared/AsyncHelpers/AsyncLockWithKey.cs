namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One lock per key: callers with the same key run one at a time, other keys do not wait. With
/// removeUnusedLocks a key's lock is dropped once nobody holds or waits for it.
/// </summary>
public class AsyncLockWithKey
{
    private readonly bool _removeUnusedLocks;
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    public AsyncLockWithKey(bool removeUnusedLocks)
    {
        _removeUnusedLocks = removeUnusedLocks;
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.GetValueOrDefault(key);
            semaphore = entry.Semaphore ?? new SemaphoreSlim(1, 1);
            _locks[key] = (semaphore, entry.Users + 1);
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Leave(key, false);
            throw;
        }
        return new ActionDisposable(() => Leave(key, true));
    }

    private void Leave(string key, bool held)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (held)
                entry.Semaphore.Release();
            if (entry.Users == 1 && _removeUnusedLocks)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Users - 1);
        }
    }
}

public sealed class ActionDisposable(Action dispose) : IDisposable
{
    private Action? _dispose = dispose;

    public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
}
