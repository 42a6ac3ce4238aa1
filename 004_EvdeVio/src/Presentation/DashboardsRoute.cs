using SelvaVia.Shared.Dashboards;

namespace EvdeVio.Presentation;

/// <summary>
/// Navigation identity for the Dashboards workspace suite. The gallery is one
/// route; a single dashboard can also be opened for a session, with its agent
/// attached.
/// </summary>
internal static class DashboardsRoute
{
    public const string Tag = "dashboards";
    /// <summary>
    /// Session routes start with "dashboards?"; the bare tag is the gallery.
    /// </summary>
    private const string SessionPrefix = Tag + "?";
    public const string WebGalleryPath = Tag;

    public static bool IsDashboardsTag(string? tag)
    {
        return StringComparer.Ordinal.Equals(tag, Tag)
            || (tag?.StartsWith(SessionPrefix, StringComparison.Ordinal) ?? false);
    }

    /// <summary>
    /// Creates the single-dashboard route for a session.
    /// </summary>
    public static string ForSession(string sessionKey, string? agentId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);
        // Prefer an explicit agent; otherwise derive it from the session key.
        var targetAgentId = string.IsNullOrWhiteSpace(agentId)
            ? AgentIdFromSessionKey(sessionKey)
            : agentId.Trim();
        // Example: key "agent:main:x" with no agent gives
        // "dashboards?session=agent%3Amain%3Ax&agent=main".
        var route = Tag + "?session=" + Uri.EscapeDataString(sessionKey.Trim());
        return targetAgentId is null
            ? route
            : $"{route}&agent={Uri.EscapeDataString(targetAgentId)}";
    }

    public static BoardSessionTarget? TryParseSession(string? tag)
    {
        if (tag?.StartsWith(SessionPrefix, StringComparison.Ordinal) != true)
            return null;

        string? sessionKey = null;
        string? agentId = null;
        foreach (var pair in tag[SessionPrefix.Length..]
            .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            // Pairs without '=' or with an empty name are skipped; unknown names are ignored and a
            // repeated name keeps its last value.
            if (separator <= 0)
                continue;

            // Unescaping reverses the escaping done by ForSession.
            var value = Uri.UnescapeDataString(pair[(separator + 1)..]);
            switch (pair[..separator])
            {
                case "session":
                    sessionKey = value;
                    break;
                case "agent":
                    agentId = value;
                    break;
            }
        }

        // A missing or blank session gives null; a blank agent falls back to the key's agent
        // segment.
        return string.IsNullOrWhiteSpace(sessionKey)
            ? null
            : new BoardSessionTarget(
                sessionKey.Trim(),
                string.IsNullOrWhiteSpace(agentId)
                    ? AgentIdFromSessionKey(sessionKey)
                    : agentId.Trim());
    }

    /// <summary>
    /// Agent-scoped session keys have the form agent:{agent}:{rest}.
    /// </summary>
    public static string? AgentIdFromSessionKey(string? sessionKey)
    {
        if (sessionKey?.StartsWith("agent:", StringComparison.Ordinal) != true)
            return null;

        var parts = sessionKey.Split(':');
        // "agent:main:x" gives "main"; "agent:main" and "agent::x" give null.
        return parts.Length >= 3 && parts[1].Length > 0
            ? parts[1]
            : null;
    }
}
