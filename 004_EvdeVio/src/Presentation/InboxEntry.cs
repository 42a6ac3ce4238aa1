/*
 * Wraps a classified notification or gateway item as one inbox row. When GatewayItem is set, its
 * Id and arrival time take precedence over the notification's. Tab matching compares the entry's
 * Category: All matches everything and unknown tabs match nothing.
 */
using EvdeVio.Services;

namespace EvdeVio.Presentation;

internal sealed record InboxEntry(
    AppNotification Notification,
    InboxEntryKind Kind,
    InboxCategory Category,
    InboxSeverity Severity)
{
    public InboxGatewayItem? GatewayItem { get; init; }

    public string Id => GatewayItem?.Id ?? Notification.Id;

    public DateTimeOffset CreatedAt => GatewayItem?.ArrivedAt ?? Notification.CreatedAt;

    /// <summary>
    /// Mentions are the only kind that cannot be dismissed, and DismissibleIds relies on this to
    /// filter them out.
    /// </summary>
    public bool CanDismiss => Kind != InboxEntryKind.Mention;

    public bool MatchesTab(InboxTab tab) => tab switch
    {
        InboxTab.All => true,
        InboxTab.Approvals => Category == InboxCategory.Approvals,
        InboxTab.Mentions => Category == InboxCategory.Mentions,
        InboxTab.Automations => Category == InboxCategory.Automations,
        InboxTab.System => Category == InboxCategory.System,
        _ => false,
    };
}
