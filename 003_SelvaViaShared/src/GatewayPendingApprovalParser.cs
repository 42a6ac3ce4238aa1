/*
 * Turns Gateway approval events and list replies into GatewayPendingApproval records for three
 * approval kinds. TryGetEventKind splits an event name into a kind and a requested/resolved flag.
 * TryParse validates one approval object, and ParseList runs it over each element of a reply. A
 * kind changes the required fields, where the display text comes from, and which decisions are
 * offered. Invalid items are skipped rather than thrown, and the private readers turn absent,
 * mistyped or blank JSON values into null or 0.
 */
using System.Text.Json;

namespace SelvaVia.Shared;

/// <summary>
/// Parses Gateway approval-request events and arrays across its deliberately
/// different approval methods. The UI uses one stable record shape but
/// resolves each kind against its native method contract.
/// </summary>
public static class GatewayPendingApprovalParser
{
    /// <summary>
    /// Only these decision strings survive ReadDecisions; any other value the Gateway sends is
    /// dropped.
    /// </summary>
    private static readonly string[] KnownDecisions = ["allow-once", "allow-always", "deny"];

    /// <summary>
    /// Any kind other than Plugin or SystemAgent falls back to the exec list method.
    /// </summary>
    public static string ListMethod(GatewayApprovalKind kind) => kind switch
    {
        GatewayApprovalKind.Plugin => "plugin.approval.list",
        GatewayApprovalKind.SystemAgent => "selvavia.approval.list",
        _ => "exec.approval.list"
    };

    /// <summary>
    /// For example, "plugin.approval.requested" yields Plugin with requested true, and
    /// "exec.approval.resolved" yields Exec with requested false.
    /// </summary>
    public static bool TryGetEventKind(
        string eventName,
        out GatewayApprovalKind kind,
        out bool requested)
    {
        // The out values are set before any return, so a false result still leaves Exec and false.
        kind = GatewayApprovalKind.Exec;
        requested = false;
        if (string.IsNullOrEmpty(eventName))
        {
            return false;
        }

        var suffix = eventName.IndexOf(".approval.", StringComparison.Ordinal);
        // A result of 0 means an empty prefix, as in ".approval.requested", and is rejected like a
        // missing separator.
        if (suffix <= 0)
        {
            return false;
        }

        switch (eventName[..suffix])
        {
            case "exec":
                kind = GatewayApprovalKind.Exec;
                break;
            case "plugin":
                kind = GatewayApprovalKind.Plugin;
                break;
            case "selvavia":
                kind = GatewayApprovalKind.SystemAgent;
                break;
            default:
                return false;
        }

        // The remainder must match exactly, so "exec.approval.requested.v2" returns false even
        // though the prefix matched.
        switch (eventName[(suffix + ".approval.".Length)..])
        {
            case "requested":
                requested = true;
                return true;
            case "resolved":
                requested = false;
                return true;
            default:
                return false;
        }
    }

    public static bool TryParseResolvedId(JsonElement payload, out string id)
    {
        // The id is trimmed, and a missing or blank id gives "" and false.
        id = ReadString(payload, "id") ?? "";
        return id.Length > 0;
    }

    public static bool TryParse(
        GatewayApprovalKind kind,
        JsonElement payload,
        out GatewayPendingApproval? approval)
    {
        approval = null;
        // Both the envelope and its request must be JSON objects, since every later read assumes
        // one.
        if (payload.ValueKind != JsonValueKind.Object
            || !payload.TryGetProperty("request", out var request)
            || request.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var id = ReadString(payload, "id");
        var createdAt = ReadInt64(payload, "createdAtMs");
        var expiresAt = ReadInt64(payload, "expiresAtMs");
        // ReadInt64 returns 0 for missing or non-numeric timestamps, so the positivity checks also
        // reject absent fields.
        if (id is null
            || createdAt <= 0
            || expiresAt <= 0
            || !GatewayUnixTime.IsValid(createdAt)
            || !GatewayUnixTime.IsValid(expiresAt))
        {
            return false;
        }

        // Keep Gateway's native title/decision contract intact.
        var title = ReadString(request, "title");
        string? displayText;
        IReadOnlyList<string> decisions = ReadDecisions(request);
        // Exec shows its command and drops any title. Plugin shows its title. SystemAgent and any
        // other kind show the command but also require a title, description and proposalHash.
        switch (kind)
        {
            case GatewayApprovalKind.Exec:
                displayText = ReadString(request, "command");
                title = null;
                break;
            case GatewayApprovalKind.Plugin:
                displayText = title;
                break;
            default:
                displayText = ReadString(request, "command");
                if (title is null
                    || ReadString(request, "description") is null
                    || ReadString(request, "proposalHash") is null)
                {
                    return false;
                }

                // These kinds always offer exactly allow-once and deny, replacing whatever
                // allowedDecisions the request listed.
                decisions = ["allow-once", "deny"];
                break;
        }
        // Without display text there is nothing to show, so the approval is rejected.
        if (displayText is null)
        {
            return false;
        }

        approval = new GatewayPendingApproval(id, kind, displayText, createdAt, expiresAt)
        {
            Title = title,
            Description = kind == GatewayApprovalKind.Exec ? null : ReadString(request, "description"),
            WarningText = ReadString(request, "warningText"),
            Scope = ReadScope(request),
            Cwd = ReadString(request, "cwd"),
            Host = ReadString(request, "host"),
            SessionKey = ReadString(request, "sessionKey"),
            AgentId = ReadString(request, "agentId"),
            AllowedDecisions = decisions
        };
        return true;
    }

    public static IReadOnlyList<GatewayPendingApproval> ParseList(
        GatewayApprovalKind kind,
        JsonElement reply)
    {
        // The reply may be a bare array or an object holding an approvals array. Otherwise
        // default(JsonElement) has kind Undefined and gives an empty list.
        var array = reply.ValueKind == JsonValueKind.Array
            ? reply
            : reply.ValueKind == JsonValueKind.Object
                && reply.TryGetProperty("approvals", out var nested)
                && nested.ValueKind == JsonValueKind.Array
                    ? nested
                    : default;
        if (array.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<GatewayPendingApproval>();
        }

        var approvals = new List<GatewayPendingApproval>();
        foreach (var item in array.EnumerateArray())
        {
            // A malformed item is skipped, so one bad entry does not discard the rest.
            if (TryParse(kind, item, out var approval))
            {
                approvals.Add(approval!);
            }
        }

        return approvals;
    }

    /// <summary>
    /// An unknown kind or a missing required field gives null, which drops only the scope and not
    /// the approval.
    /// </summary>
    private static GatewayApprovalScope? ReadScope(JsonElement request)
    {
        if (!request.TryGetProperty("scope", out var scope)
            || scope.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        switch (ReadString(scope, "kind"))
        {
            case "standing-grant":
            {
                var automation = ReadString(scope, "automation");
                // A command string is required for a standing grant, though only the automation
                // and the expiry are kept.
                if (automation is null || ReadString(scope, "command") is null)
                {
                    return null;
                }

                return new GatewayApprovalScope(GatewayApprovalScopeKind.StandingGrant)
                {
                    Automation = automation,
                    ExpiresInDays = scope.TryGetProperty("expiresInDays", out var expiresInDays)
                                    && expiresInDays.ValueKind == JsonValueKind.Number
                                    && expiresInDays.TryGetInt32(out var days)
                        ? days
                        : null
                };
            }
            case "message-send":
            {
                var target = ReadString(scope, "target");
                // The recipient count must be an integer that fits Int32, so 2.5 makes the whole
                // scope null.
                if (target is null
                    || !scope.TryGetProperty("recipientCount", out var count)
                    || count.ValueKind != JsonValueKind.Number
                    || !count.TryGetInt32(out var recipients))
                {
                    return null;
                }

                return new GatewayApprovalScope(GatewayApprovalScopeKind.MessageSend)
                {
                    Target = target,
                    RecipientCount = recipients
                };
            }
            case "payment":
            {
                var amount = ReadString(scope, "amount");
                var currency = ReadString(scope, "currency");
                var target = ReadString(scope, "target");
                // The amount is read as a string, not a number, and all three fields must be
                // non-blank.
                return amount is null || currency is null || target is null
                    ? null
                    : new GatewayApprovalScope(GatewayApprovalScopeKind.Payment)
                    {
                        Amount = amount,
                        Currency = currency,
                        Target = target
                    };
            }
            case "external-post":
            {
                var target = ReadString(scope, "target");
                var visibility = ReadString(scope, "visibility");
                // Visibility must be public or restricted for the scope to be built, but it is not
                // copied into the scope.
                var known = visibility is "public" or "restricted";
                return target is null || !known ? null : new GatewayApprovalScope(GatewayApprovalScopeKind.ExternalPost)
                {
                    Target = target
                };
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// For example, ["deny", 5, "maybe", "allow-once", "deny"] gives ["deny", "allow-once"].
    /// Non-strings and unknown values are removed, and a repeated value is kept once.
    /// </summary>
    private static IReadOnlyList<string> ReadDecisions(JsonElement request)
        => request.TryGetProperty("allowedDecisions", out var decisions)
           && decisions.ValueKind == JsonValueKind.Array
            ? decisions.EnumerateArray()
                .Where(decision => decision.ValueKind == JsonValueKind.String)
                .Select(decision => decision.GetString()!)
                .Where(decision => KnownDecisions.Contains(decision, StringComparer.Ordinal))
                .Distinct(StringComparer.Ordinal)
                .ToArray()
            : Array.Empty<string>();

    /// <summary>
    /// A value that is not a string, or is empty or only whitespace, gives null, and any text
    /// returned is trimmed.
    /// </summary>
    private static string? ReadString(JsonElement element, string property)
        => element.ValueKind == JsonValueKind.Object
           && element.TryGetProperty(property, out var value)
           && value.ValueKind == JsonValueKind.String
           && value.GetString() is { } text
           && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : null;

    /// <summary>
    /// Callers pass an object already checked in TryParse. A missing or non-numeric property gives
    /// 0, which TryParse treats as invalid.
    /// </summary>
    private static long ReadInt64(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var value)
            || value.ValueKind != JsonValueKind.Number)
        {
            return 0;
        }

        if (value.TryGetInt64(out var integer))
        {
            return integer;
        }

        // Fractions truncate toward zero, so 1700000000000.9 becomes 1700000000000. The upper
        // bound is strict because long.MaxValue as a double rounds up to 2^63, which a cast cannot
        // hold.
        var number = value.GetDouble();
        return number is >= long.MinValue and < long.MaxValue
            ? (long)number
            : 0;
    }
}
