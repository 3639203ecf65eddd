/*
 * Each key maps to a semaphore of size one and a count of callers that hold or wait on it. A plain
 * lock guards the dictionary, and the count tells Leave when the entry can go. The caller must
 * dispose the returned object to release the key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
  /// <summary>
  /// One lock per key: holders of the same key wait for each other, other keys don't block. A key's
  /// lock is dropped once nobody holds or waits for it.
  /// </summary>
  public class AsyncLockWithKey
  {
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks;

    public AsyncLockWithKey(bool ignoreCase)
    {
      _locks = new Dictionary<string, (SemaphoreSlim, int)>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
    {
      SemaphoreSlim semaphore;
      lock (_locks)
      {
        (semaphore, var users) = _locks.TryGetValue(key, out var entry) ? entry : (new SemaphoreSlim(1, 1), 0);
        // The count rises before the wait, so the entry can't be removed while this caller waits.
        _locks[key] = (semaphore, users + 1);
      }

      try
      {
        await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
      }
      catch
      {
        // A cancelled or failed wait gives back the count without releasing the semaphore, which
        // this caller never took.
        Leave(key);
        throw;
      }

      return new Releaser(() =>
      {
        semaphore.Release();
        Leave(key);
      });
    }

    private void Leave(string key)
    {
      lock (_locks)
      {
        var entry = _locks[key];
        // The last user removes the entry, so a later caller for that key gets a fresh semaphore.
        if (entry.Users == 1)
          _locks.Remove(key);
        else
          _locks[key] = (entry.Semaphore, entry.Users - 1);
      }
    }

    private sealed class Releaser : IDisposable
    {
      private Action? _release;

      public Releaser(Action release)
      {
        _release = release;
      }

      public void Dispose()
      {
        // Exchange makes any second Dispose do nothing, so one holder never releases the semaphore
        // twice.
        Interlocked.Exchange(ref _release, null)?.Invoke();
      }
    }
  }
}
