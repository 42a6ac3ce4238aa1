namespace SelvaVia.Shared;

/// <summary>What a session row shows for its agent, channel and classification.</summary>
public sealed record SessionDisplay(string? AgentId, string? Channel, string? Classification);

/// <summary>
/// Resolves a session's agent, channel and classification from the row's own fields, else from its
/// key: agent:{agent}:{rest}. The rest is "main", "cron:…" or "subagent:…", or
/// {channel}:{direct|group|channel}:{peer}, optionally followed by ":thread:{id}".
/// </summary>
public static class SessionDisplayResolver
{
    private static readonly HashSet<string> PeerKinds = new(StringComparer.Ordinal) { "direct", "group", "channel" };
    private static readonly HashSet<string> TaskKinds = new(StringComparer.Ordinal) { "cron", "subagent" };

    public static SessionDisplay Resolve(SessionInfo session)
    {
        ArgumentNullException.ThrowIfNull(session);
        var parts = (session.Key ?? "").Split(':');
        var scoped = parts.Length >= 3 && parts[0] == "agent" && parts[1].Length > 0;
        var rest = scoped ? parts[2..] : [];
        var agentId = NonBlank(session.AgentId) ?? (scoped ? parts[1] : null);

        // A peer session names its channel first and its peer kind second.
        var peer = rest.Length >= 3 && rest[0].Length > 0 && PeerKinds.Contains(rest[1]);
        var channel = NonBlank(session.Channel) ?? (peer ? rest[0] : null);
        var classification = NonBlank(session.Classification)
            ?? (session.IsMain || rest is ["main"] ? "main"
                : rest.Length >= 2 && TaskKinds.Contains(rest[0]) ? rest[0]
                : peer && Array.IndexOf(rest, "thread", 3) >= 0 ? "thread"
                : peer ? rest[1]
                : null);
        return new SessionDisplay(agentId, channel, classification);
    }

    /// <summary>Cron sessions run in the background, as does any row the gateway marks so.</summary>
    public static bool IsBackground(SessionInfo session)
        => session.IsBackground || Resolve(session).Classification == "cron";

    public static bool IsVisible(SessionInfo session, bool showBackground)
        => showBackground || !IsBackground(session);

    private static string? NonBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
