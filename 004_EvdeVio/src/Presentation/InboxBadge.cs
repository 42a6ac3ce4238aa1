/*
 * Carries an inbox badge's count, display text and tone; it is visible only when the count is
 * positive, and Empty is the zero badge.
 */
namespace EvdeVio.Presentation;

internal sealed record InboxBadge(int Count, string Text, InboxBadgeTone Tone)
{
    public const int MaxDisplayedCount = 9;

    public bool IsVisible => Count > 0;

    public static InboxBadge Empty { get; } = new(0, "", InboxBadgeTone.None);
}
