/*
 * Holds the built entry list together with its badge and filters it per tab. All returns the
 * stored list itself, while other tabs get a new filtered list, and Count tallies matches without
 * building one.
 */
namespace EvdeVio.Presentation;

internal sealed record InboxSnapshot(
    IReadOnlyList<InboxEntry> Entries,
    InboxBadge Badge)
{
    public static InboxSnapshot Empty { get; } = new([], InboxBadge.Empty);

    public IReadOnlyList<InboxEntry> For(InboxTab tab) =>
        tab == InboxTab.All
            ? Entries
            : Entries.Where(entry => entry.MatchesTab(tab)).ToList();

    public int Count(InboxTab tab) =>
        tab == InboxTab.All
            ? Entries.Count
            : Entries.Count(entry => entry.MatchesTab(tab));
}
