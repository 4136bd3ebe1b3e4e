/*
 * Keeps process-wide sync state in static fields: sets of product ids waiting to be pushed or
 * deleted, a flag that lets one full sync run at a time, and per-key times that throttle log
 * messages. The drain methods empty the sets, and Requeue puts ids back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Nop.Plugin.Misc.BrariNor.Services;

public static class SyncState
{
    /// <summary>
    /// Dictionaries used as sets: only the keys matter and the value is always 0, so marking an id
    /// twice leaves one entry.
    /// </summary>
    static readonly ConcurrentDictionary<int, byte> Dirty = new();
    static readonly ConcurrentDictionary<int, byte> Deleted = new();
    static readonly ConcurrentDictionary<string, DateTime> LastLogged = new();
    static int _fullSyncRunning;

    public static void MarkDirty(int productId)
    {
        if (productId > 0)
            Dirty[productId] = 0;
    }

    public static void MarkDeleted(int productId)
    {
        if (productId <= 0)
            return;
        Deleted[productId] = 0;
        // A deleted product also leaves the push set, so a drain right after reports it only as
        // deleted.
        Dirty.TryRemove(productId, out _);
    }

    public static List<int> DrainDirty()
    {
        // Takes a snapshot of the keys and then removes just those ids, so an id marked after the
        // snapshot stays queued for the next drain.
        var ids = new List<int>(Dirty.Keys);
        foreach (var id in ids)
            Dirty.TryRemove(id, out _);
        return ids;
    }

    public static List<int> DrainDeleted()
    {
        var ids = new List<int>(Deleted.Keys);
        foreach (var id in ids)
            Deleted.TryRemove(id, out _);
        return ids;
    }

    public static void Requeue(IEnumerable<int> dirty, IEnumerable<int> deleted)
    {
        if (dirty != null)
            foreach (var id in dirty)
                Dirty[id] = 0;
        if (deleted != null)
            foreach (var id in deleted)
                Deleted[id] = 0;
    }

    public static int PendingCount => Dirty.Count + Deleted.Count;

    /// <summary>
    /// Returns true only for the caller that switches the flag from 0 to 1. That caller must later
    /// call EndFullSync, or every later attempt returns false.
    /// </summary>
    public static bool TryBeginFullSync() => Interlocked.CompareExchange(ref _fullSyncRunning, 1, 0) == 0;

    public static void EndFullSync() => Interlocked.Exchange(ref _fullSyncRunning, 0);

    public static bool ShouldLog(string key, TimeSpan every)
    {
        var now = DateTime.UtcNow;
        // A new key starts at MinValue, so its first call logs. With every set to 10 minutes, a
        // call 5 minutes after the last logged one returns false, and a call at 10 minutes returns
        // true and resets the time.
        var last = LastLogged.GetOrAdd(key, DateTime.MinValue);
        if (now - last < every)
            return false;
        LastLogged[key] = now;
        return true;
    }
}
