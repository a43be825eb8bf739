/*
 * Serializes work on each order GUID within the process. LockAsync returns a Handle tied to that
 * order's single-slot semaphore. Disposing the handle frees the slot and removes the table entry
 * once no caller uses it.
 */
namespace MelveVo.Plugin.Payments.BarionPayment.Helpers;

public static class BarionOrderLock
{
    private sealed class Entry
    {
        public readonly SemaphoreSlim Gate = new(1, 1);
        /// <summary>
        /// Counts callers that hold or wait on this entry. It changes only under the table lock.
        /// </summary>
        public int Users;
    }

    private static readonly Dictionary<Guid, Entry> Orders = new();
    private static readonly object Table = new();

    public sealed class Handle : IDisposable
    {
        private readonly Guid _guid;
        private readonly Entry _entry;
        private bool _disposed;

        internal Handle(Guid guid, object entry, bool entered)
        {
            _guid = guid;
            _entry = (Entry)entry;
            Entered = entered;
        }

        public bool Entered { get; }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            Release(_guid, _entry, Entered);
        }
    }

    public static async Task<Handle> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        Entry entry;

        lock (Table)
        {
            if (!Orders.TryGetValue(orderGuid, out entry!))
            {
                entry = new Entry();
                Orders[orderGuid] = entry;
            }

            // The count rises before waiting, so a concurrent Release cannot remove the entry
            // while this caller is queued on its gate.
            entry.Users++;
        }

        bool entered;

        try
        {
            // A timeout returns false instead of throwing. The handle must still be disposed, and
            // callers check Entered to learn whether they own the gate.
            entered = await entry.Gate.WaitAsync(timeoutMs);
        }
        catch
        {
            Release(orderGuid, entry, false);
            throw;
        }

        return new Handle(orderGuid, entry, entered);
    }

    private static void Release(Guid guid, Entry entry, bool entered)
    {
        if (entered) entry.Gate.Release();

        lock (Table)
        {
            entry.Users--;

            // Removes only the entry this handle used, never a newer entry stored under the same
            // GUID.
            if (entry.Users <= 0 && Orders.TryGetValue(guid, out var current) && ReferenceEquals(current, entry))
                Orders.Remove(guid);
        }
    }
}
