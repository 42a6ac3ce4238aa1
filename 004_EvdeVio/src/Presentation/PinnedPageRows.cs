using System.Collections.Generic;
using System.Linq;

namespace EvdeVio.Presentation;

/// <summary>
/// Keeps rendered pin rows paired with their tags across a rebuild. Row creation and reuse
/// are delegated to <see cref="KeyedMenuRows"/>; this owner tracks which tag each row
/// belongs to and reports which previously rendered rows are no longer desired.
/// </summary>
internal sealed class PinnedPageRows
{
    private readonly KeyedMenuRows _cache = new(poolRetiredRows: false);
    private readonly Dictionary<string, object> _rows = new(System.StringComparer.Ordinal);

    /// <summary>The live rows, one per distinct desired tag.</summary>
    public IReadOnlyCollection<object> Rows => _rows.Values;

    /// <summary>
    /// Reconciles one page rebuild. Returns the rows no longer desired plus whether the
    /// focused element was owned by one of them.
    /// </summary>
    public PinnedRowsChange Reconcile(
        IList<object> items,
        int start,
        IReadOnlyList<string> desiredTags,
        System.Func<string, object> create,
        System.Func<object?>? focusedElement = null,
        System.Func<object, object, bool>? owns = null)
    {
        // Focus is read once, before any row changes, and compared against the rows from the
        // previous rebuild.
        object? focused = focusedElement?.Invoke();
        // Identity by default; pass owns when focus can rest on an element inside a row.
        owns ??= (row, element) => ReferenceEquals(row, element);

        // Built eagerly from the previous map; a deferred query here would see the map after it is
        // cleared below, leaving Removed empty.
        List<object> removed =
        [
            .. _rows
                .Where(entry => !desiredTags.Contains(entry.Key, System.StringComparer.Ordinal))
                .Select(entry => entry.Value),
        ];
        bool focusedRemoved = focused != null && removed.Any(row => owns(row, focused));

        IReadOnlyList<object> ordered = _cache.Sync(
            items,
            start,
            desiredTags,
            create,
            null,
            null);

        _rows.Clear();
        // Tags and rows pair by position; Zip stops at the shorter sequence, so any surplus on
        // either side gets no map entry.
        foreach ((string tag, object row) in desiredTags
            .Distinct(System.StringComparer.Ordinal)
            .Zip(ordered))
        {
            _rows[tag] = row;
        }
        return new PinnedRowsChange(removed, focusedRemoved);
    }
}

/// <summary>
/// The result of reconciling one pinned page.
/// </summary>
/// <param name="Removed">Rows the parent must unparent.</param>
/// <param name="FocusedRowRemoved">Whether the focused element was among those rows.</param>
internal sealed record PinnedRowsChange(IReadOnlyList<object> Removed, bool FocusedRowRemoved);
