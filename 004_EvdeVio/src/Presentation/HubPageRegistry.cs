using EvdeVio.Helpers;
using EvdeVio.Pages;
using EvdeVio.Services;

namespace EvdeVio.Presentation;

/// <summary>
/// The hub's navigation tags and the page each one shows. A tag may carry parameters after "?"
/// ("dashboards?session=…", "systems?machine=…"); "agent:ID" shows that agent's sessions.
/// </summary>
internal static class HubPageRegistry
{
    private const string AgentPrefix = "agent:";
    private const string MachineParameter = "machine=";

    private static readonly Dictionary<string, Type> s_pages = new(StringComparer.Ordinal)
    {
        ["connection"] = typeof(ConnectionPage),
        ["sessions"] = typeof(SessionsPage),
        ["systems"] = typeof(SystemsPage),
        ["config"] = typeof(ConfigPage),
        ["usage"] = typeof(UsagePage),
        ["cron"] = typeof(CronPage),
        ["model"] = typeof(DefaultModelPage),
        ["local-ai"] = typeof(LocalAiPage),
        ["voice"] = typeof(VoiceSettingsPage),
        ["settings"] = typeof(SettingsPage),
        ["notification-preferences"] = typeof(SettingsPage),
        ["permissions"] = typeof(PermissionsPage),
        ["sandbox"] = typeof(SandboxPage),
        ["notifications"] = typeof(NotificationsPage),
        ["debug"] = typeof(DebugPage),
        ["about"] = typeof(AboutPage),
        ["dashboards"] = typeof(DashboardsPage),
        ["workspace"] = typeof(WorkspacePage),
    };

    /// <summary>Pages that show the gateway's data; they go away while it is disconnected.</summary>
    private static readonly HashSet<string> s_gatewayPages = new(StringComparer.Ordinal)
    {
        "sessions", "systems", "cron", "usage", "config", "workspace",
    };

    /// <summary>Pages that stay usable while the gateway is away.</summary>
    private static readonly HashSet<string> s_usableWhileDisconnected = new(StringComparer.Ordinal) { "systems", "usage" };

    /// <summary>The hub's pages as search items, titled from the resources ("Search_Page_" + tag); diagnostics only while it shows.</summary>
    public static IReadOnlyList<HubSearchItem> SearchItems() =>
    [
        .. s_pages.Keys.Where(tag => tag != "debug" || DiagnosticsGate.IsVisible).Select(tag => new HubSearchItem($"page:{tag}",
            HubSearchGroup.Settings, LocalizationHelper.GetString("Search_Page_" + tag), "", "\uE7C3",
            new HubSearchTarget(HubSearchTargetKind.Page, tag, null), tag)),
    ];

    /// <summary>The page type of a tag, or null for a tag the hub does not show.</summary>
    public static Type? ResolvePageType(string? tag)
    {
        var key = NavigationTag(tag);
        if (key.StartsWith(AgentPrefix, StringComparison.Ordinal)) return typeof(SessionsPage);
        return s_pages.GetValueOrDefault(key);
    }

    /// <summary>The tag of the pane item a tag lands on: parameters dropped, "instances" is "systems".</summary>
    public static string NavigationTag(string? tag)
    {
        var trimmed = tag?.Trim() ?? string.Empty;
        var query = trimmed.IndexOf('?');
        var bare = query < 0 ? trimmed : trimmed[..query];
        return bare == "instances" ? "systems" : bare;
    }

    /// <summary>The agent of an "agent:ID" tag; "main" when the id is blank.</summary>
    public static string ParseAgentId(string? tag)
    {
        var id = tag?.StartsWith(AgentPrefix, StringComparison.Ordinal) == true ? tag[AgentPrefix.Length..].Trim() : null;
        return string.IsNullOrEmpty(id) ? "main" : id;
    }

    public static bool IsGatewayPageTag(string? tag)
    {
        var key = NavigationTag(tag);
        return s_gatewayPages.Contains(key) || key.StartsWith(AgentPrefix, StringComparison.Ordinal);
    }

    public static bool IsSystemsTag(string? tag) => NavigationTag(tag) == "systems";

    /// <summary>The machine a systems tag asks to select ("systems?machine=ID"), or null.</summary>
    public static string? SystemsMachine(string? tag)
    {
        if (!IsSystemsTag(tag)) return null;
        var query = tag!.IndexOf('?');
        if (query < 0) return null;
        foreach (var part in tag[(query + 1)..].Split('&'))
        {
            if (part.StartsWith(MachineParameter, StringComparison.Ordinal) && part.Length > MachineParameter.Length)
                return Uri.UnescapeDataString(part[MachineParameter.Length..]);
        }
        return null;
    }

    public static bool ShouldKeepCurrentPageVisibleDuringDisconnect(string? tag) =>
        s_usableWhileDisconnected.Contains(NavigationTag(tag));
}
