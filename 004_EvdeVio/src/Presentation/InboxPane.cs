/*
 * Turns gateway data (pending exec approvals, a cron job list and a model auth status snapshot,
 * the last two as raw JSON) into inbox items whose ids all start with a shared prefix. Approval
 * deadlines are rebuilt from the approval's own time-to-live, measured from the local arrival time
 * rather than the gateway's absolute expiry. Cron jobs yield failure items and overdue items. Auth
 * status is grouped by canonical provider, and only expired or missing providers become items,
 * each with a repair hint. All JSON reads go through helpers that return null for absent or
 * wrongly typed fields, so malformed input drops data instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared;
using SelvaVia.Shared.ExecApprovals;
using UIA = Microsoft.UI.Xaml.Automation;

namespace EvdeVio.Presentation;

internal static class InboxGatewayItems
{
    /// <summary>
    /// Every item id built below starts with this prefix, e.g. "gateway:approval:42", which is what
    /// IsGatewayItemId tests for.
    /// </summary>
    public const string IdPrefix = "gateway:";
    // Cron truth is `<= now`; this only avoids a visible false alarm on
    // ordinary run startup, pause, and local-clock jitter.
    public const long CronOverdueGraceMs = 300 * 1000;

    /// <summary>
    /// A null id yields false; the comparison is ordinal, so case matters.
    /// </summary>
    public static bool IsGatewayItemId(string id) =>
        id?.StartsWith(IdPrefix, StringComparison.Ordinal) ?? false;

    public static string CompactCommand(string command)
    {
        // Splitting with a null separator splits on any whitespace, so runs of spaces, tabs and
        // newlines collapse to single spaces after sanitizing.
        string collapsed = string.Join(' ',
            DisplayCommand(command).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        if (collapsed.Length <= 64)
        {
            return collapsed;
        }
        // Over 64 characters keeps 61 plus an ellipsis, e.g. a 100-character command becomes 62
        // characters.
        int keep = 61;
        // If the cut would land right after a high surrogate, one less character is kept so a
        // surrogate pair is never split.
        if (char.IsHighSurrogate(collapsed[keep - 1]))
        {
            keep--;
        }
        return collapsed[..keep] + "…";
    }

    public static string DisplayCommand(string command) =>
        string.IsNullOrEmpty(command)
            ? ""
            : ExecApprovalCommandDisplaySanitizer.SanitizeCommandForReview(command);

    /// <summary>
    /// Returns null once expired. Seconds round up: 61,001 ms left gives 62 s, shown as "1:02"; 1
    /// ms shows "0:01". Minutes are not capped, so one hour shows "60:00".
    /// </summary>
    public static string FormatCountdown(long expiresAtMs, long nowMs)
    {
        if (expiresAtMs <= nowMs)
        {
            return null;
        }
        long totalSeconds = (expiresAtMs - nowMs + 999) / 1000;
        return string.Create(CultureInfo.InvariantCulture, $"{totalSeconds / 60}:{totalSeconds % 60:00}");
    }

    public static InboxGatewayItem FromApproval(
        GatewayPendingApproval approval,
        DateTimeOffset expiresAt)
    {
        ArgumentNullException.ThrowIfNull(approval);
        // Title falls back to the command; ArrivedAt comes from the gateway's CreatedAtMs, while
        // ExpiresAt is whatever the caller passes, such as the result of LocalDeadline.
        return new InboxGatewayItem(IdPrefix + "approval:" + approval.Id,
            InboxGatewayItemKind.Approval,
            DisplayCommand(approval.Title ?? approval.Command),
            FromMs(approval.CreatedAtMs))
        {
            Approval = approval,
            ExpiresAt = expiresAt,
        };
    }

    public static DateTimeOffset LocalDeadline(GatewayPendingApproval approval, DateTimeOffset arrivedAt)
    {
        ArgumentNullException.ThrowIfNull(approval);
        // Subtracting in decimal cannot overflow for any pair of long values, and the result is
        // clamped to long.MaxValue before the cast. Example: created 1,000, expires 61,000 gives
        // arrivedAt plus 60 s; a zero or negative TTL means already expired on arrival.
        decimal ttlMs = (decimal)approval.ExpiresAtMs - approval.CreatedAtMs;
        return ttlMs <= 0
            ? arrivedAt
            : GatewayUnixTime.Add(
                arrivedAt,
                (long)Math.Min(ttlMs, long.MaxValue));
    }

    public static IReadOnlyList<InboxGatewayItem> BuildCron(
        JsonElement? cronList,
        bool? schedulerEnabled,
        long nowMs)
    {
        if (cronList is not { ValueKind: JsonValueKind.Object } list ||
            !list.TryGetProperty("jobs", out var jobs) ||
            jobs.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<InboxGatewayItem>();
        }
        var failures = new List<InboxGatewayItem>();
        var overdue = new List<InboxGatewayItem>();
        foreach (var job in jobs.EnumerateArray())
        {
            // A job without an id is skipped because the id keys both of its item ids.
            string id = ReadString(job, "id");
            if (id is null)
            {
                continue;
            }
            string name = ReadString(job, "name") ?? id;
            // A job counts as enabled unless "enabled" is literally false; a missing flag or any
            // other value means enabled.
            bool enabled = !job.TryGetProperty("enabled", out var flag) ||
                flag.ValueKind != JsonValueKind.False;
            // Without an object state this is default(JsonElement), whose Undefined kind makes
            // every later read return null and IsActiveFailure return false.
            var state = job.TryGetProperty("state", out var s) &&
                s.ValueKind == JsonValueKind.Object
                    ? s
                    : default;
            long? stateUpdated = ReadInt64(job, "updatedAtMs");
            if (IsActiveFailure(enabled, state))
            {
                // The failure time falls back from the last run time to the job's updatedAtMs,
                // then to now.
                long failedAt = ReadInt64(state, "lastRunAtMs") ?? stateUpdated ?? nowMs;
                failures.Add(new InboxGatewayItem(IdPrefix + "cronFailed:" + id,
                    InboxGatewayItemKind.AutomationFailed,
                    name,
                    FromMs(failedAt))
                {
                    Detail = ReadString(state, "lastError"),
                });
            }
            // Overdue needs a next run time, a scheduler not explicitly disabled (null counts as
            // on), an enabled job, no numeric runningAtMs, and now strictly past due plus grace.
            // Example: due 1,000,000 and now 1,300,001 is overdue, while now 1,300,000 is not.
            if (ReadInt64(state, "nextRunAtMs") is { } dueMs &&
                schedulerEnabled != false &&
                enabled &&
                (state.ValueKind != JsonValueKind.Object ||
                 !state.TryGetProperty("runningAtMs", out var runningAt) ||
                 runningAt.ValueKind != JsonValueKind.Number) &&
                nowMs > dueMs + CronOverdueGraceMs)
            {
                // The due time is part of the id, so each missed occurrence is a distinct item.
                overdue.Add(new InboxGatewayItem(
                    $"{IdPrefix}cronOverdue:{id}@{dueMs}",
                    InboxGatewayItemKind.AutomationOverdue,
                    name,
                    FromMs(dueMs))
                {
                    DueAt = FromMs(dueMs),
                });
            }
        }
        // Failures come first, and each group is ordered newest first.
        return failures.OrderByDescending(item => item.ArrivedAt)
            .Concat(overdue.OrderByDescending(item => item.ArrivedAt))
            .ToList();
    }

    public static IReadOnlyList<InboxGatewayItem> BuildModelAuth(
        JsonElement? authStatus,
        long nowMs)
    {
        if (authStatus is not { ValueKind: JsonValueKind.Object } root ||
            !root.TryGetProperty("providers", out var providers) ||
            providers.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<InboxGatewayItem>();
        }

        // The snapshot's own "ts" is preferred over the caller's clock as the fallback arrival
        // time.
        long snapshotAt = ReadInt64(root, "ts") ?? nowMs;
        // Providers without a name are dropped, and aliases merge into one group through
        // CanonicalProviderId.
        var groups = providers.EnumerateArray()
            .Where(provider => ReadString(provider, "provider") is not null)
            .GroupBy(
                provider => CanonicalProviderId(ReadString(provider, "provider")),
                StringComparer.Ordinal);
        var items = new List<InboxGatewayItem>();
        // Groups are ordered by key so the output order is stable between calls.
        foreach (var group in groups.OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            // The worst status in the group wins: expired, missing, expiring, ok, static, then
            // anything else. OrderBy is stable, so ties keep array order.
            var provider = group.OrderBy(candidate => Priority(ReadString(candidate, "status"))).First();
            var status = ReadString(provider, "status");
            if (status is not ("expired" or "missing"))
            {
                continue;
            }

            var flattenedProfiles = group.SelectMany(ReadProfiles).ToList();
            // Missing always passes, but expired only counts when some profile in the group uses
            // oauth or token credentials.
            if (status != "missing" &&
                !flattenedProfiles.Any(profile => profile.Type is "oauth" or "token"))
            {
                continue;
            }
            // Profiles with reason code setup_inactive take no part in choosing the repair.
            var repairableProfiles = flattenedProfiles
                .Where(profile => profile.ReasonCode != "setup_inactive")
                .ToList();
            var failedProfile = repairableProfiles.FirstOrDefault(profile =>
                profile.Status is "expired" or "missing");
            // A representative profile exists only when every repairable profile shares the failed
            // profile's type; otherwise the repair falls back to Review.
            var representativeProfile = failedProfile is not null &&
                repairableProfiles.All(profile => profile.Type == failedProfile.Type)
                    ? failedProfile
                    : null;
            // A null type, a token profile or any other type maps to Review.
            var repair = representativeProfile?.Type switch
            {
                "oauth" => InboxModelAuthRepair.SignIn,
                "api_key" => InboxModelAuthRepair.ApiKey,
                _ => InboxModelAuthRepair.Review,
            };

            // ArrivedAt is the provider's expiry if that has already passed, otherwise the
            // snapshot time.
            long arrivedMs = provider.TryGetProperty("expiry", out var expiry) &&
                ReadInt64(expiry, "at") is { } expiryMs &&
                expiryMs <= nowMs
                    ? expiryMs
                    : snapshotAt;
            string displayName = ReadString(provider, "displayName") ?? group.Key;
            items.Add(new InboxGatewayItem(IdPrefix + "modelAuth:" + group.Key,
                InboxGatewayItemKind.ModelAuth,
                displayName,
                FromMs(arrivedMs))
            {
                ModelAuth = new InboxModelAuthAttention(
                    group.Key,
                    displayName,
                    status,
                    repair,
                    representativeProfile?.ProfileId),
            });
        }
        return items;
    }

    /// <summary>
    /// Returns requestedAt shifted by the distance from the snapshot's "ts" to the earliest future
    /// expiry, e.g. ts 1,000,000 and earliest 1,060,000 gives requestedAt plus 60 s; with no future
    /// expiry it returns null.
    /// </summary>
    public static DateTimeOffset? NextModelAuthRefreshAt(
        JsonElement? authStatus,
        DateTimeOffset requestedAt)
    {
        if (authStatus is not { ValueKind: JsonValueKind.Object } status ||
            !status.TryGetProperty("providers", out var providers) ||
            providers.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        long evaluatedAt = ReadInt64(status, "ts") ?? requestedAt.ToUnixTimeMilliseconds();
        long? nextExpiry = null;
        foreach (var provider in providers.EnumerateArray())
        {
            // Both the provider record and each of its profiles may carry an expiry, so all are
            // scanned.
            var records = new List<JsonElement> { provider };
            if (provider.ValueKind == JsonValueKind.Object &&
                provider.TryGetProperty("profiles", out var profiles) &&
                profiles.ValueKind == JsonValueKind.Array)
            {
                records.AddRange(profiles.EnumerateArray());
            }
            foreach (var record in records)
            {
                if (record.ValueKind != JsonValueKind.Object ||
                    !record.TryGetProperty("expiry", out var expiry))
                {
                    continue;
                }
                var expiresAt = ReadInt64(expiry, "at");
                // Expiries at or before the evaluation time are skipped, since they cannot trigger
                // a later refresh.
                if (expiresAt is not { } value || value <= evaluatedAt)
                {
                    continue;
                }
                if (nextExpiry is not { } known || value < known)
                {
                    nextExpiry = value;
                }
            }
        }

        return nextExpiry is { } earliest
            ? GatewayUnixTime.Add(requestedAt, earliest - evaluatedAt)
            : null;
    }

    /// <summary>
    /// Trimming and lowercasing first means " Claude-CLI " also maps to "anthropic".
    /// </summary>
    private static string CanonicalProviderId(string provider) =>
        provider.Trim().ToLowerInvariant() switch
        {
            "claude-cli" => "anthropic",
            "minimax-portal" or "minimax-cn" or "minimax-portal-cn" => "minimax",
            var id => id,
        };

    /// <summary>
    /// autoDisabled true counts as a failure even for a disabled job. Otherwise the job must be
    /// enabled and its outcome, with lastRunStatus taking precedence over lastStatus, must be
    /// exactly "error".
    /// </summary>
    private static bool IsActiveFailure(bool enabled, JsonElement state)
    {
        if (state.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        if (state.TryGetProperty("autoDisabled", out var auto) &&
            auto.ValueKind == JsonValueKind.True)
        {
            return true;
        }
        string outcome = ReadString(state, "lastRunStatus") ??
            ReadString(state, "lastStatus");
        return enabled && string.Equals(outcome, "error", StringComparison.Ordinal);
    }

    /// <summary>
    /// The order is significant: Priority uses the index as the sort key, so earlier entries win.
    /// </summary>
    private static readonly string[] AuthStatusPriority =
    {
        "expired",
        "missing",
        "expiring",
        "ok",
        "static",
    };

    private static int Priority(string status)
    {
        int index = Array.IndexOf(AuthStatusPriority, status);
        // Unknown or null statuses get 5, sorting after every listed one.
        return index < 0 ? AuthStatusPriority.Length : index;
    }

    private sealed record AuthProfile(
        string ProfileId,
        string Type,
        string Status,
        string ReasonCode);

    private static List<AuthProfile> ReadProfiles(JsonElement provider)
    {
        if (!provider.TryGetProperty("profiles", out var profiles) ||
            profiles.ValueKind != JsonValueKind.Array)
        {
            return new List<AuthProfile>();
        }
        // Non-object entries are skipped; each field may be null when absent or blank.
        return profiles.EnumerateArray()
            .Where(profile => profile.ValueKind == JsonValueKind.Object)
            .Select(profile => new AuthProfile(
                ReadString(profile, "profileId"),
                ReadString(profile, "type"),
                ReadString(profile, "status"),
                ReadString(profile, "reasonCode")))
            .ToList();
    }

    private static DateTimeOffset FromMs(long ms) => GatewayUnixTime.ToDateTimeOffset(ms);

    /// <summary>
    /// Blank or whitespace-only strings read as null, and the rest are trimmed.
    /// </summary>
    private static string ReadString(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(property, out var value) &&
        value.ValueKind == JsonValueKind.String
        && value.GetString() is { } text && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : null;

    private static long? ReadInt64(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out var value) ||
            value.ValueKind != JsonValueKind.Number)
        {
            return null;
        }
        // Non-integral or out-of-range numbers go through double; 9,223,372,036,854,775,808 is
        // 2^63, the first double a long cannot hold.
        if (!value.TryGetInt64(out long exact))
        {
            double d = value.GetDouble();
            if (d < long.MinValue || d >= 9_223_372_036_854_775_808D)
            {
                return null;
            }
            // The cast truncates toward zero, so 1.7 becomes 1.
            exact = (long)d;
        }
        // Even an in-range value is dropped unless GatewayUnixTime.IsValid accepts it.
        return GatewayUnixTime.IsValid(exact) ? exact : null;
    }
}

internal readonly record struct InboxAge(InboxAgeUnit Unit, int Value);
