using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using SelvaVia.Shared;
using EvdeVio.Services;

namespace EvdeVio.Presentation;

/// <summary>
/// A sidebar entry the user can pin.
/// </summary>
/// <param name="Tag">The navigation tag. Always the <b>untagged</b> tag: the navigation
/// infrastructure owns multi-agent addressing internally, the user does not.</param>
/// <param name="LabelKey">Resource key of the display label, e.g.
/// <c>"HubWindow_NavigationViewItem_88.Content"</c>.</param>
/// <param name="IconAsset">Icon asset file name under <c>Assets/SidebarIcons</c>.</param>
internal sealed record PinnablePage(string Tag, string LabelKey, string IconAsset)
{
    /// <summary>The package-relative icon URI, built the same way as the hardcoded sidebar rows.</summary>
    public string IconUri => "ms-appx:///Assets/SidebarIcons/" + IconAsset + ".svg";
}

/// <summary>
/// Pure pin-list policy: the catalog, normalization, scope keys, toggling and
/// availability. No UI, no persistence, no live agent state — every rule here is testable
/// without a window.
/// </summary>
internal static class PinnedPages
{
    /// <summary>
    /// Scope under which pins are stored until an active agent exists. Never part of the
    /// catalog or navigation identity — it is only a settings bucket.
    /// </summary>
    public const string UnconfiguredScope = "(unconfigured)";

    /// <summary>
    /// The settings scope for a gateway id: trimmed, or <see cref="UnconfiguredScope"/> when blank.
    /// </summary>
    public static string ScopeKey(string? activeGatewayId) =>
        !string.IsNullOrWhiteSpace(activeGatewayId) ? activeGatewayId.Trim() : UnconfiguredScope;

    /// <summary>
    /// The shipped defaults.
    /// </summary>
    public static ImmutableArray<string> DefaultPins { get; } = ImmutableArray.Create("dashboards");

    /// <summary>
    /// The allow-list. Tags are untagged navigation tags; content is a resource key + icon.
    /// </summary>
    public static ImmutableArray<PinnablePage> Catalog { get; } = ImmutableArray.Create(
        new PinnablePage("connection", "HubWindow_NavigationViewItem_88.Content", "Connection"),
        new PinnablePage("sessions", "HubWindow_NavigationViewItem_91.Content", "Sessions"),
        new PinnablePage("dashboards", "HubWindow_NavDashboards.Content", "Dashboards"),
        new PinnablePage("instances", "HubWindow_NavigationViewItem_112.Content", "Instances"),
        new PinnablePage("cron", "HubWindow_NavigationViewItem_124.Content", "Cron"),
        new PinnablePage("config", "HubWindow_NavigationViewItem_118.Content", "Config"),
        new PinnablePage("usage", "HubWindow_NavigationViewItem_121.Content", "Usage"));

    /// <summary>Looks up a catalog entry by (untagged) navigation tag.</summary>
    public static PinnablePage? Find(string? tag) =>
        tag == null ? null : Catalog.FirstOrDefault(page => string.Equals(page.Tag, tag, System.StringComparison.Ordinal));

    /// <summary>
    /// Normalizes a stored list: trims and drops empties and duplicates, keeping the first
    /// occurrence order.
    /// </summary>
    public static ImmutableArray<string> Normalize(IEnumerable<string>? stored)
    {
        // A null list behaves like an empty one rather than throwing.
        if (stored == null)
        {
            return ImmutableArray<string>.Empty;
        }

        // Ordinal comparison: tags that differ only in case are both kept.
        HashSet<string> seen = new(System.StringComparer.Ordinal);
        ImmutableArray<string>.Builder builder = ImmutableArray.CreateBuilder<string>();
        foreach (string? tag in stored)
        {
            // Trimming happens before the duplicate check, so [" cron", "cron", "", null, "usage"]
            // normalizes to ["cron", "usage"].
            string? trimmed = tag?.Trim();
            // Short-circuit keeps blanks out of the set; Add returns false for a tag already seen.
            if (string.IsNullOrEmpty(trimmed) || !seen.Add(trimmed))
            {
                continue; // blank or duplicate
            }
            builder.Add(trimmed);
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Applies a pin/unpin toggle and returns the result based on the normalized input.
    /// Unpinning removes the tag; pinning appends it when absent. Non-allow-listed tags return
    /// the normalized input unchanged.
    /// </summary>
    public static ImmutableArray<string> Toggle(IEnumerable<string>? current, string? tag, bool pinned)
    {
        // Normalizing first means every return, including the rejected-tag path, is a clean list;
        // stored tags missing from the catalog are carried through, not dropped.
        ImmutableArray<string> normalized = Normalize(current);
        // Find matches exactly and untrimmed, so null, " cron" or "Cron" are rejected; past this
        // check tag is non-null.
        if (Find(tag) == null)
        {
            return normalized;
        }
        if (!pinned)
        {
            // The normalized list has no duplicates, so removing the first match removes the tag
            // entirely; an absent tag leaves the list unchanged.
            return normalized.Remove(tag!);
        }
        // New pins go to the end, keeping the existing order; the Contains check stops a second
        // copy.
        return normalized.Contains(tag!) ? normalized : normalized.Add(tag!);
    }

    /// <summary>
    /// Resolves a pin's route for the current agent via the settings-tag normalizer; a blank
    /// agent id is treated as <c>"main"</c>.
    /// </summary>
    public static string ResolveRoute(string tag, string? chatAgentId) =>
        WorkspaceNavigation.NormalizeSettingsTag(tag, string.IsNullOrWhiteSpace(chatAgentId) ? "main" : chatAgentId);

    /// <summary>
    /// Whether a pin may be navigated/shown. Gateway-tagged pages need the gateway navigation
    /// visibility policy to decide <see cref="GatewayNavVisibilityDecision.ShowNow"/>;
    /// non-gateway-tagged ones are always available.
    /// </summary>
    public static bool IsAvailable(string? tag, ConnectionStatus status) =>
        !HubPageRegistry.IsGatewayPageTag(tag) ||
        GatewayNavVisibilityDebouncePolicy.GetDecision(status, false) == GatewayNavVisibilityDecision.ShowNow;

    /// <summary>
    /// The normalized pins that exist in the catalog, as an immutable snapshot.
    /// </summary>
    public static ImmutableArray<PinnablePage> Visible(IEnumerable<string>? stored) =>
        Normalize(stored).Select(Find).OfType<PinnablePage>().ToImmutableArray();
}
