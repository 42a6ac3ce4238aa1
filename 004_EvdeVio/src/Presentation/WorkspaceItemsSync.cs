namespace EvdeVio.Presentation;

/// <summary>Patches a mounted <see cref="System.Collections.IList"/> toward a desired sequence by
/// moves, never clearing it.</summary>
internal static class WorkspaceItemsSync
{
    /// <param name="items">Mounted items beginning at <paramref name="start"/>.</param>
    /// <param name="desired">Required sequence.</param>
    /// <param name="keepMounted">Item that is relocated within the range instead of being removed
    /// and re-inserted when it sits later in the list.</param>
    public static void Arrange(IList<object> items, int start, IReadOnlyList<object> desired, object? keepMounted = null)
    {
        // Only the range from start through start + desired.Count is arranged. Items compare by
        // reference, and extra items end up after the range.
        for (var offset = 0; offset < desired.Count; offset++)
        {
            var index = start + offset;
            if (index < items.Count && items[index] == desired[offset]) continue;
            if (desired[offset] == keepMounted)
            {
                var from = items.IndexOf(desired[offset]);
                if (from > index)
                {
                    // This rotates the items ahead of keepMounted past it so it is never removed:
                    // [A,B,K] becomes [B,K,A], then [K,A,B].
                    for (var i = index; i < from; i++)
                    {
                        var moved = items[index];
                        items.RemoveAt(index);
                        items.Insert(from, moved);
                    }
                    continue;
                }
            }
            // This is also used when keepMounted sits earlier; Remove is a no-op for absent items,
            // so Insert adds them.
            items.Remove(desired[offset]);
            items.Insert(index, desired[offset]);
        }
    }
}
