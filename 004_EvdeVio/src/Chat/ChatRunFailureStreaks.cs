using System.Collections.Generic;

namespace EvdeVio.Chat;

/// <summary>Groups one run's repeated failures while preserving all entry-scoped actions.</summary>
/// <param name="HiddenEntryIds">Immediate repeated failures represented by an earlier visible row.</param>
/// <param name="RepeatCounts">Repeat count by collapsed failure entry, including entries with no hidden repeats.</param>
public sealed record ChatRunFailureStreaks(
    IReadOnlySet<string> HiddenEntryIds,
    IReadOnlyDictionary<string, int> RepeatCounts)
{
    /// <summary>
    /// Shared instance with ordinal keys, matching case exactly.
    /// </summary>
    public static ChatRunFailureStreaks Empty { get; } = new(
        new HashSet<string>(StringComparer.Ordinal),
        new Dictionary<string, int>(StringComparer.Ordinal));

    /// <summary>
    /// Entries missing from the map count as a single failure, so callers need no membership check.
    /// </summary>
    public int RepeatCount(string entryId) =>
        RepeatCounts.GetValueOrDefault(entryId, 1);
}
