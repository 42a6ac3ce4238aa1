/*
 * Reconciles a caller's item list so that one row per distinct key sits in a run starting at index
 * start, keeping the row object already mapped to each key. A missing row is created, or, when
 * pooling is on, popped from a pool of retired rows and rebound through reuse. Owned rows no
 * longer wanted are dropped from items before WorkspaceItemsSync.Arrange places the kept rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvdeVio.Presentation;

// Keeps a rebuilt menu's rows stable: each key maps to one row object that is reused across syncs.
internal sealed class KeyedMenuRows
{
    private readonly bool _poolRetiredRows;
    private readonly Dictionary<string, object> _rows;
    private readonly Stack<object> _pool;

    public KeyedMenuRows(bool poolRetiredRows = false)
    {
        _poolRetiredRows = poolRetiredRows;
        _rows = new(StringComparer.Ordinal);
        _pool = new();
    }

    /// <summary>
    /// TryAdd keeps any row already mapped to the key.
    /// </summary>
    public void Adopt(string key, object row) => _rows.TryAdd(key, row);

    public IReadOnlyList<object> Sync(
        IList<object> items, int start, IReadOnlyList<string> keys,
        Func<string, object> create,
        Action<string, object>? reuse = null,
        object? keepMounted = null)
    {
        if (_poolRetiredRows && reuse is null) throw new ArgumentNullException(nameof(reuse), "A pooling instance needs reuse, or its pool never drains.");

        // Duplicates keep their first position, so keys a, b, a give two rows.
        var desired = keys.Distinct(StringComparer.Ordinal).ToList();
        // Without pooling nothing retires, so old rows stay mapped.
        var retired = _poolRetiredRows ? _rows.Keys.Except(desired, StringComparer.Ordinal).ToArray() : [];
        var rows = new List<object>(desired.Count);

        foreach (var key in desired)
        {
            if (!_rows.TryGetValue(key, out var row))
            {
                if (reuse is not null && _pool.TryPop(out var retiredRow))
                {
                    // On a reuse failure the mapping is undone and the row goes back to the pool.
                    _rows[key] = retiredRow;
                    try { reuse(key, retiredRow); }
                    catch { _rows.Remove(key); _pool.Push(retiredRow); throw; }
                    row = retiredRow;
                }
                else _rows[key] = row = create(key);
            }
            rows.Add(row);
        }

        // Retired rows reach the pool only after placement, so they are reused on a later sync at
        // the earliest.
        foreach (var key in retired)
        {
            _pool.Push(_rows[key]);
            _rows.Remove(key);
        }

        // Remove rows this instance owns that are no longer wanted
        var owned = new HashSet<object>(_rows.Values.Concat(_pool), ReferenceEqualityComparer.Instance);
        var kept = new HashSet<object>(rows, ReferenceEqualityComparer.Instance);
        // The array snapshot allows removal during the loop, and items this instance never owned
        // are left alone.
        foreach (var dead in items.Where(owned.Contains).Where(item => !kept.Contains(item)).ToArray())
            items.Remove(dead);

        WorkspaceItemsSync.Arrange(items, start, rows, keepMounted);
        return rows;
    }
}
