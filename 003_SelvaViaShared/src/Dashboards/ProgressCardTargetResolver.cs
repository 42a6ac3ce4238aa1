namespace SelvaVia.Shared.Dashboards;

using System.Text.RegularExpressions;

public sealed record ProgressCardTarget(string SessionKey, string? AgentId, string WireKey);

/// <summary>
/// Derives the registry identity for a board card.
/// </summary>
public static partial class ProgressCardSessionIdentity
{
    private const string DefaultAgentId = "main";
    private const string DefaultMainKey = "main";
    private const string AgentPrefix = "agent:";

    /// <summary>
    /// Up to 64 characters, starting with a letter or digit. Matching ids are only lowercased.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9][a-zA-Z0-9_-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex ValidAgentIdPattern();

    /// <summary>
    /// Applied to lowercased text, so each run of any other characters becomes one hyphen.
    /// </summary>
    [GeneratedRegex(@"[^a-z0-9_-]+", RegexOptions.CultureInvariant)]
    private static partial Regex InvalidAgentIdCharacters();

    // Exact, bounded grammar per channel type. Matrix carries case-sensitive room IDs
    // and an optional thread subtree; Signal carries a case-sensitive group ID.
    [GeneratedRegex(@"(?:^|:)(?:catalog|matrix|signal)(?=:|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CasePreservingChannel();

    /// <summary>
    /// Resolve the registry identity for a board session. `target` carries the sessionKey
    /// and an optional agentId hint. Defaults come from a live gateway connection; when
    /// absent and no agent hint is given, a bare key remains unscoped.
    /// </summary>
    public static ProgressCardTarget Resolve(BoardSessionTarget target, BoardSessionDefaults? defaults)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target.SessionKey);

        // An explicit hint beats the gateway default agent. With neither, agentId stays null and a
        // bare key is left unscoped.
        var agentId = !string.IsNullOrWhiteSpace(target.AgentId)
            ? NormalizeAgentId(target.AgentId)
            : (!string.IsNullOrWhiteSpace(defaults?.DefaultAgentId) ? NormalizeAgentId(defaults!.DefaultAgentId) : null);

        var trimmed = target.SessionKey.Trim();
        // "global" and "unknown" match in any case and skip agent scoping. They go on lowercased.
        var dead = trimmed.ToLowerInvariant();
        var isDead = dead is "global" or "unknown";

        // For example, key "main" with hint "Ops" is scoped to "agent:ops:main" before alias
        // resolution.
        var (sessionKey, resolvedAgent) = ResolveConversationIdentity(
            isDead ? dead : ScopedSessionArtifactKey(trimmed, agentId), agentId, defaults);

        // An agent-shaped key owns its own scope: a foreign hint never
        // overrides the namespace the session key itself declares.
        return new ProgressCardTarget(
            sessionKey,
            TryParseAgentSessionKey(sessionKey, out _, out _) ? null : resolvedAgent ?? agentId,
            isDead ? sessionKey : ScopedSessionArtifactKey(sessionKey, resolvedAgent ?? agentId));
    }

    /// <summary>Adapter-style equality: exact-grammar aliases compare equal.</summary>
    public static bool SameSession(string? left, string? right)
        => !string.IsNullOrWhiteSpace(left)
            && !string.IsNullOrWhiteSpace(right)
            && string.Equals(
                NormalizeSessionKeyForComparison(left!),
                NormalizeSessionKeyForComparison(right!),
                StringComparison.Ordinal);

    /// <summary>
    /// Input is trimmed and lowercased, so agentId and rest come back lowercased. The key needs
    /// "agent", an id and at least one further segment.
    /// </summary>
    public static bool TryParseAgentSessionKey(string? sessionKey, out string agentId, out string rest)
    {
        agentId = rest = "";
        var raw = (sessionKey ?? "").Trim().ToLowerInvariant();
        if (raw.Length == 0)
        {
            return false;
        }

        // Empty segments are collapsed before the agent namespace is parsed.
        if (raw.StartsWith(':') || raw.EndsWith(':') || raw.Contains("::", StringComparison.Ordinal))
        {
            // For example, ":agent:ops::main:" becomes "agent:ops:main".
            raw = string.Join(':', raw.Split(':', StringSplitOptions.RemoveEmptyEntries));
        }

        if (!raw.StartsWith(AgentPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var parts = raw.Split(':');
        if (parts.Length < 3)
        {
            return false;
        }

        agentId = parts[1].Trim();
        rest = string.Join(':', parts, 2, parts.Length - 2);
        return agentId.Length > 0 && rest.Length > 0 && !rest.StartsWith(':');
    }

    /// <summary>
    /// Blank or fully stripped input falls back to "main". Example: "My Agent!" becomes "my-agent".
    /// Longer results are cut to 64 characters.
    /// </summary>
    public static string NormalizeAgentId(string? value)
    {
        var trimmed = (value ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return DefaultAgentId;
        }

        if (ValidAgentIdPattern().IsMatch(trimmed))
        {
            return trimmed.ToLowerInvariant();
        }

        var normalized = InvalidAgentIdCharacters().Replace(trimmed.ToLowerInvariant(), "-").Trim('-');
        if (normalized.Length > 64)
        {
            normalized = normalized[..64];
        }

        return normalized.Length > 0 ? normalized : DefaultAgentId;
    }

    /// <summary>
    /// Keys naming catalog, matrix or signal as a whole segment keep case where room and group IDs
    /// need it. All other keys are lowercased whole.
    /// </summary>
    public static string NormalizeSessionKeyForComparison(string value)
    {
        var raw = (value ?? "").Trim();
        if (raw.Length == 0)
        {
            return "";
        }

        if (!CasePreservingChannel().IsMatch(raw))
        {
            return raw.ToLowerInvariant();
        }

        var parts = raw.Split(':').ToList();
        var index = 0;
        // Each leading agent:<id> pair is lowercased. At least three remaining segments are
        // required, so a final pair is not taken as a prefix.
        while (parts.Count - index >= 3 && parts[index].Equals("agent", StringComparison.OrdinalIgnoreCase))
        {
            parts[index] = "agent";
            parts[index + 1] = parts[index + 1].ToLowerInvariant();
            index += 2;
        }

        while (index < parts.Count && string.IsNullOrWhiteSpace(parts[index]))
        {
            index++;
        }

        var channelType = index < parts.Count ? parts[index].ToLowerInvariant() : null;
        // Catalog keys keep every segment after the agent prefixes as written, including the
        // channel token.
        if (channelType == "catalog")
        {
            return string.Join(':', parts);
        }

        var providerOrKind = index + 1 < parts.Count ? parts[index + 1].ToLowerInvariant() : null;
        var caseSensitiveMatrix = channelType == "matrix"
            && providerOrKind is "channel" or "group";
        var caseSensitiveSignalGroup = channelType == "signal" && providerOrKind == "group";
        // Other matrix and signal kinds are lowercased whole.
        if (!caseSensitiveMatrix && !caseSensitiveSignalGroup)
        {
            return raw.ToLowerInvariant();
        }

        parts[index] = channelType!;
        parts[index + 1] = providerOrKind!;
        if (caseSensitiveMatrix)
        {
            // Only the last "thread" marker before the final segment is lowercased. The room and
            // thread IDs keep their case.
            for (var i = parts.Count - 2; i >= index + 2; i--)
            {
                if (parts[i].Equals("thread", StringComparison.OrdinalIgnoreCase))
                {
                    parts[i] = "thread";
                    break;
                }
            }
        }
        else
        {
            // The group ID is trimmed but keeps its case. A missing one becomes an empty final
            // segment, so "signal:group" compares as "signal:group:".
            if (index + 2 < parts.Count)
            {
                parts[index + 2] = parts[index + 2].Trim();
            }
            else
            {
                parts.Add("");
            }

            for (var i = index + 3; i < parts.Count; i++)
            {
                parts[i] = parts[i].ToLowerInvariant();
            }
        }

        return string.Join(':', parts);
    }

    /// <summary>
    /// Gateway-adapter grammar: the agent scope is a virtual prefix, and one already
    /// present on the key wins over the caller's hint, even a foreign one.
    /// </summary>
    public static string ScopedSessionArtifactKey(string sessionKey, string? agentId)
    {
        // Example: ("main", "Ops") gives "agent:ops:main". "agent:x:main" is returned unchanged
        // whatever the hint.
        var raw = sessionKey.Trim();
        if (raw.Length == 0
            || string.IsNullOrWhiteSpace(agentId)
            || TryParseAgentSessionKey(raw, out _, out _))
        {
            return raw;
        }

        return AgentPrefix + NormalizeAgentId(agentId) + ":" + raw;
    }

    /// <summary>
    /// Adapter-style conversation alias resolution over the identity the caller supplied.
    /// `agent:&lt;agentId&gt;:main` collapses to `agent:&lt;agentId&gt;:&lt;mainKey&gt;` only through a
    /// live `mainKey`; the live main session key is used only when it belongs to the
    /// default agent.
    /// </summary>
    private static (string SessionKey, string? AgentId) ResolveConversationIdentity(
        string sessionKey, string? agentIdOverride, BoardSessionDefaults? defaults)
    {
        var raw = sessionKey.Trim();
        var isAgentShaped = TryParseAgentSessionKey(raw, out var parsedAgent, out var parsedRest);
        var hasIdentity = defaults is not null;
        var mainKey = NormalizeMainKey(defaults?.MainKey);
        var conversationKey = isAgentShaped ? parsedRest : raw.ToLowerInvariant();
        // "main" is always an alias. The configured mainKey counts only with live defaults.
        var isMainAlias = conversationKey == DefaultMainKey || (hasIdentity && conversationKey == mainKey);

        // "global" keeps the hint or default agent but is never scoped.
        if (IsGlobal(raw))
        {
            var agentId = !string.IsNullOrWhiteSpace(agentIdOverride)
                ? NormalizeAgentId(agentIdOverride)
                : (!string.IsNullOrWhiteSpace(defaults?.DefaultAgentId) ? NormalizeAgentId(defaults!.DefaultAgentId) : null);
            return ("global", agentId);
        }

        if (!isAgentShaped && (!isMainAlias || !hasIdentity))
        {
            // Custom channel/group identities and no-identity main aliases pass through.
            return (raw, null);
        }

        var defaultAgent = NormalizeAgentId(defaults?.DefaultAgentId);
        // An agent-shaped key's own agent wins over the hint.
        var canonicalAgent = NormalizeAgentId(
            isAgentShaped ? parsedAgent
                : (!string.IsNullOrWhiteSpace(agentIdOverride) ? agentIdOverride.Trim() : defaultAgent));
        // Keys that are not main aliases only get case normalization.
        var resolvedKey = NormalizeSessionKeyForComparison(raw);

        if (isMainAlias && hasIdentity)
        {
            // The live main session key is taken only when the alias is for the default agent and
            // that key is scoped to the same agent.
            var livingMainKey = defaults!.MainSessionKey?.Trim();
            var livingMainScoped = !string.IsNullOrEmpty(livingMainKey)
                && canonicalAgent == defaultAgent
                && TryParseAgentSessionKey(livingMainKey, out var livingAgent, out _)
                && canonicalAgent == livingAgent;

            // A foreign-agent alias keeps its own agent scope with the configured main key.
            resolvedKey = IsGlobal(defaults!.MainSessionKey) && canonicalAgent == defaultAgent ? "global"
                : livingMainScoped ? NormalizeSessionKeyForComparison(livingMainKey!)
                : AgentPrefix + canonicalAgent + ":" + mainKey;
        }

        return (resolvedKey, canonicalAgent);
    }

    private static string NormalizeMainKey(string? value)
    {
        var trimmed = (value ?? "").Trim().ToLowerInvariant();
        return trimmed.Length > 0 ? trimmed : DefaultMainKey;
    }

    private static bool IsGlobal(string? sessionKey)
        => string.Equals((sessionKey ?? "").Trim(), "global", StringComparison.OrdinalIgnoreCase);
}
