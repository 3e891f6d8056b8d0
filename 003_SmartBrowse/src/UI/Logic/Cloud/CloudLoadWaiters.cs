using System;
using System.Collections.Generic;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Registr čekatelů na načtení z cloudu, adresovaný klíčem. První žadatel
/// o klíč načítá, každý další se k němu jen připojí a dostane stejný výsledek,
/// takže se tentýž požadavek neposílá vícekrát.
/// </summary>
public sealed class CloudLoadWaiters<T>
{
    public readonly struct Waiter
    {
        public Waiter(Action<T> assign, Func<bool> superseded)
        {
            Assign = assign;
            Superseded = superseded;
        }

        public Action<T> Assign { get; }
        public Func<bool> Superseded { get; }
        /// <summary>
        /// A waiter without a supersede check never counts as superseded, so it keeps the load
        /// alive.
        /// </summary>
        public bool IsSuperseded() => Superseded != null && Superseded();
    }

    /// <summary>
    /// A plain Dictionary with no lock, so every call must run on the same thread, for example the
    /// UI thread.
    /// </summary>
    private readonly Dictionary<string, List<Waiter>> _waiters = new Dictionary<string, List<Waiter>>(StringComparer.Ordinal);

    /// <summary>
    /// Připojí čekatele. True = volající byl první a načítá sám;
    /// false = připojen k již běžícímu načtení.
    /// </summary>
    public bool Join(string key, Action<T> assign, Func<bool> superseded)
    {
        List<Waiter> list;
        // Only the caller that creates the entry gets true and must load. It must then call
        // TakeAll or DropIfAllSuperseded, or the key stays blocked and later callers wait forever.
        if (_waiters.TryGetValue(key, out list))
        {
            list.Add(new Waiter(assign, superseded));
            return false;
        }
        _waiters[key] = new List<Waiter> { new Waiter(assign, superseded) };
        return true;
    }

    /// <summary>
    /// True = žádný čekatel už výsledek nepotřebuje (nebo žádný není).
    /// </summary>
    public bool AllSuperseded(string key)
    {
        List<Waiter> list;
        if (!_waiters.TryGetValue(key, out list) || list.Count == 0) return true;
        foreach (var w in list)
        {
            if (!w.IsSuperseded()) return false;
        }
        return true;
    }

    /// <summary>
    /// Odebere a vrátí všechny čekatele klíče. Prázdné, není-li nikdo připojen.
    /// </summary>
    public IReadOnlyList<Waiter> TakeAll(string key)
    {
        List<Waiter> list;
        if (!_waiters.TryGetValue(key, out list)) return Array.Empty<Waiter>();
        // Removed before returning so that a Join made while the result is being delivered starts
        // a new load instead of attaching to a finished one.
        _waiters.Remove(key);
        return list;
    }

    /// <summary>
    /// True = nikdo není připojen, nebo už výsledek nikdo nepotřebuje
    /// (pak se čekatelé klíče odeberou).
    /// </summary>
    public bool DropIfAllSuperseded(string key)
    {
        List<Waiter> list;
        if (!_waiters.TryGetValue(key, out list) || list.Count == 0) return true;
        foreach (var w in list)
        {
            if (!w.IsSuperseded()) return false;
        }
        // Dropped only when every waiter is superseded. One live waiter keeps all of them
        // registered.
        _waiters.Remove(key);
        return true;
    }

    /// <summary>Odebere všechny čekatele.</summary>
    public void Clear() => _waiters.Clear();
}
