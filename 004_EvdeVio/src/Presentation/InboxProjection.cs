/*
 * Turns app notifications and gateway items into a sorted, de-duplicated list of inbox entries
 * plus a badge. Each input goes through one of the Classify overloads, which map it to a kind,
 * category and severity; notifications that fit no inbox case come back null and are dropped.
 * Build merges both sources, orders and de-duplicates them, then derives the badge from the final
 * list, so the badge count always equals the entry count. DismissibleIds and Age are helpers that
 * work on a built snapshot or on an entry's timestamp.
 */
using System.Globalization;
using EvdeVio.Services;

namespace EvdeVio.Presentation;

/// <summary>
/// Pure projection from retained inputs to the redesigned Inbox model.
/// It performs no UI, persistence, network, or gateway lifecycle work.
/// </summary>
internal static class InboxProjection
{
    public static InboxSnapshot Build(
        IEnumerable<AppNotification> notifications,
        IEnumerable<InboxGatewayItem>? gatewayItems = null)
    {
        ArgumentNullException.ThrowIfNull(notifications);

        // Sorting happens before DistinctBy, which keeps the first entry per Id. When two entries
        // share an Id, the one whose Kind has the lower underlying value wins, and within the same
        // Kind the newer one wins. The ordinal comparer keeps Ids that differ only in case as
        // separate entries.
        var entries = notifications
            .Select(notification => Classify(notification))
            .OfType<InboxEntry>()
            .Concat((gatewayItems ?? []).Select(item => Classify(item)))
            .OrderBy(entry => entry.Kind)
            .ThenByDescending(entry => entry.CreatedAt)
            .DistinctBy(entry => entry.Id, StringComparer.Ordinal)
            .ToList();

        return new InboxSnapshot(entries, BuildBadge(entries));
    }

    public static InboxEntry Classify(InboxGatewayItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Unknown gateway kinds fall back to a System error rather than being dropped, so every
        // gateway item yields an entry.
        var (kind, category, severity) = item.Kind switch
        {
            InboxGatewayItemKind.Approval => (InboxEntryKind.Approval, InboxCategory.Approvals, InboxSeverity.Warning),
            InboxGatewayItemKind.AutomationFailed => (InboxEntryKind.Error, InboxCategory.Automations, InboxSeverity.Error),
            InboxGatewayItemKind.AutomationOverdue => (InboxEntryKind.Warning, InboxCategory.Automations, InboxSeverity.Warning),
            _ => (InboxEntryKind.Error, InboxCategory.System, InboxSeverity.Error),
        };

        // The entry carries no notification, so its Id and CreatedAt come from GatewayItem
        // instead.
        return new InboxEntry(null!, kind, category, severity) { GatewayItem = item };
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: approvals, outbox, update, access
    /// requests, then generic errors and warnings, then chat mentions. A neutral notification
    /// without a chat route returns null.
    /// </summary>
    public static InboxEntry? Classify(AppNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        var severity = notification.Severity switch
        {
            AppNotificationSeverity.Warning => InboxSeverity.Warning,
            AppNotificationSeverity.Error => InboxSeverity.Error,
            _ => InboxSeverity.Neutral,
        };

        // Approvals are matched on either Source or Category and are always shown as Warning,
        // whatever the notification's own severity.
        if (Is(notification.Source, "exec-approval") || Is(notification.Category, "exec-approval"))
        {
            return new InboxEntry(notification, InboxEntryKind.Approval, InboxCategory.Approvals, InboxSeverity.Warning);
        }

        if (Is(notification.Source, "outbox"))
        {
            // Outbox entries never drop below Warning: a neutral outbox notification is raised to
            // Warning, and an error stays Error.
            return new InboxEntry(notification, InboxEntryKind.Outbox, InboxCategory.System,
                severity == InboxSeverity.Error ? InboxSeverity.Error : InboxSeverity.Warning);
        }

        if (Is(notification.Source, "update"))
        {
            // Update notifications split on severity: Error becomes UpdateError, while Warning or
            // Neutral becomes UpdateWarning.
            return severity == InboxSeverity.Error
                ? new InboxEntry(notification, InboxEntryKind.UpdateError, InboxCategory.System, InboxSeverity.Error)
                : new InboxEntry(notification, InboxEntryKind.UpdateWarning, InboxCategory.System, InboxSeverity.Warning);
        }

        // Pairing or scope-upgrade categories count as access requests only at Warning severity.
        // The same categories at Error fall through to the generic error branch below.
        if (severity == InboxSeverity.Warning &&
            (Is(notification.Category, "pairing") || Is(notification.Category, "scope-upgrade")))
        {
            return new InboxEntry(notification, InboxEntryKind.AccessRequest, InboxCategory.System, InboxSeverity.Warning);
        }

        // Only a cron source moves generic errors and warnings to Automations; every other source
        // lands in System.
        var category = Is(notification.Source, "cron") ? InboxCategory.Automations : InboxCategory.System;
        if (severity == InboxSeverity.Error)
        {
            return new InboxEntry(notification, InboxEntryKind.Error, category, InboxSeverity.Error);
        }
        if (severity == InboxSeverity.Warning)
        {
            return new InboxEntry(notification, InboxEntryKind.Warning, category, InboxSeverity.Warning);
        }
        // This is reached only at Neutral severity; such notifications appear only if they route
        // to chat, where they become mentions.
        if (!IsChatRoute(notification.ActionRoute))
        {
            return null;
        }

        return new InboxEntry(notification, InboxEntryKind.Mention, InboxCategory.Mentions, InboxSeverity.Neutral);
    }

    /// <summary>
    /// Counts every entry passed in, across all tabs. Example: 12 entries give the text "9+" and 5
    /// entries give "5"; invariant culture keeps the digits the same in every locale.
    /// </summary>
    public static InboxBadge BuildBadge(IReadOnlyCollection<InboxEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        if (entries.Count == 0)
        {
            return InboxBadge.Empty;
        }

        var text = entries.Count > InboxBadge.MaxDisplayedCount
            ? $"{InboxBadge.MaxDisplayedCount}+"
            : entries.Count.ToString(CultureInfo.InvariantCulture);
        // Any approval switches the whole badge to Warning tone; otherwise the tone is Accent.
        var tone = entries.Any(entry => entry.Kind == InboxEntryKind.Approval)
            ? InboxBadgeTone.Warning
            : InboxBadgeTone.Accent;
        return new InboxBadge(entries.Count, text, tone);
    }

    /// <summary>
    /// Collects the Ids of the tab's entries, leaving out mentions.
    /// </summary>
    public static IReadOnlyList<string> DismissibleIds(InboxSnapshot snapshot, InboxTab tab) =>
        snapshot.For(tab).Where(entry => entry.CanDismiss).Select(entry => entry.Id).ToList();

    /// <summary>
    /// Values truncate toward zero: 90 minutes elapsed gives Hours 1, and 59 seconds gives Now. A
    /// createdAt later than now gives a negative elapsed, which also yields Now. Seven days or more
    /// gives Date with value 0, leaving the formatting to the caller.
    /// </summary>
    public static InboxAge Age(DateTimeOffset createdAt, DateTimeOffset now)
    {
        var elapsed = now - createdAt;
        if (elapsed < TimeSpan.FromMinutes(1))
        {
            return new InboxAge(InboxAgeUnit.Now, 0);
        }
        if (elapsed < TimeSpan.FromHours(1))
        {
            return new InboxAge(InboxAgeUnit.Minutes, (int)elapsed.TotalMinutes);
        }
        if (elapsed < TimeSpan.FromDays(1))
        {
            return new InboxAge(InboxAgeUnit.Hours, (int)elapsed.TotalHours);
        }
        if (elapsed < TimeSpan.FromDays(7))
        {
            return new InboxAge(InboxAgeUnit.Days, (int)elapsed.TotalDays);
        }
        return new InboxAge(InboxAgeUnit.Date, 0);
    }

    /// <summary>
    /// True for the literal route chat in any casing, or for any route on which
    /// AppNotificationActionRoutes.TryGetChatSessionKey reports success.
    /// </summary>
    private static bool IsChatRoute(string? route) =>
        string.Equals(route, "chat", StringComparison.OrdinalIgnoreCase) ||
        AppNotificationActionRoutes.TryGetChatSessionKey(route, out _);

    /// <summary>
    /// Trims before an ordinal case-insensitive compare, so " Exec-Approval " matches; a null value
    /// never matches.
    /// </summary>
    private static bool Is(string? value, string expected) =>
        string.Equals(value?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
}
