/*
 * Turns session, worktree and hub state data into localized display text, status tones, glyph
 * strings and palette color ids for the sessions hub. Localized lookups go through T and F, which
 * add the "SessionsHub_" prefix to each key. A few status strings read "SessionsPage_" keys
 * directly instead. Most mappers match exact, case-sensitive ids and send anything unlisted to a
 * fallback label, glyph or null. ChannelLabel and ChannelGlyph lowercase their input first.
 * MastCopy combines several of these helpers into the header eyebrow and detail for whichever tab
 * is showing.
 */
using System.Globalization;
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;
using EvdeVio.Services;

namespace EvdeVio.Sessions;

internal static class SessionsHubPresentation
{
    internal static string T(string key) => Helpers.LocalizationHelper.GetString("SessionsHub_" + key);
    internal static string F(string key, params object?[] args) => Helpers.LocalizationHelper.Format("SessionsHub_" + key, args);

    public static IReadOnlyDictionary<string, string> Titles(IReadOnlyList<SessionInfo> rows)
    {
        // Titles from FormatUnique are paired with rows by position. If two rows share a key, the
        // later row's title replaces the earlier one.
        var titles = SessionTitleFormatter.FormatUnique(rows);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var index = 0; index < rows.Count; index++) result[rows[index].Key] = titles[index];
        return result;
    }

    public static string RelativeTime(DateTime? utc, DateTime nowUtc)
    {
        // A null time or one at or before the Unix epoch is treated as unknown rather than shown
        // as a very old date.
        if (utc is not { } value || value <= DateTime.UnixEpoch) return T("NotAvailable");
        var elapsed = nowUtc - value;
        // A time in the future gives a negative elapsed span, so it also reads as "just now".
        if (elapsed.TotalMinutes < 1) return T("TimeJustNow");
        // Each bucket truncates toward zero. For example, 90 minutes elapsed gives TotalHours 1.5,
        // which fails this test and reaches the next line as 1 hour.
        if (elapsed.TotalHours < 1) return F("TimeMinutes", (int)elapsed.TotalMinutes);
        if (elapsed.TotalHours < 24) return F("TimeHours", (int)elapsed.TotalHours);
        if (elapsed.TotalDays < 30) return F("TimeDays", (int)elapsed.TotalDays);
        // From 30 days onward the text switches to the local short date instead of a count.
        return value.ToLocalTime().ToString("d");
    }

    /// <summary>
    /// Any value under 1000 ms, including zero and negatives, counts as unset. Larger values are
    /// converted to a UTC DateTime and go through the same buckets.
    /// </summary>
    public static string RelativeTime(long epochMs, DateTime nowUtc) => epochMs < 1000 ? T("NotAvailable")
        : RelativeTime(DateTimeOffset.FromUnixTimeMilliseconds(epochMs).UtcDateTime, nowUtc);

    public static string AbsoluteTime(DateTime? utc) => utc is not { } value || value <= DateTime.UnixEpoch
        ? T("NotAvailable") : value.ToLocalTime().ToString("g");

    public static string LastSeenTime(DateTime utc)
    {
        var local = utc.ToLocalTime();
        // Only the time is shown for a moment earlier today in local time; any other day gets date
        // and time.
        return local.Date == DateTime.Now.Date ? local.ToString("t") : local.ToString("g");
    }

    public static (string Label, StatusTone Tone) Status(SessionInfo row)
    {
        // A "queued" status is checked before ResolveStatus, in any letter case, so queued rows
        // always show the queued label with Attention tone.
        if (row.Status?.Equals("queued", StringComparison.OrdinalIgnoreCase) == true)
            return (T("StatusQueued"), StatusTone.Attention);
        var status = SessionRunState.ResolveStatus(row.Status);
        // A null HasActiveRun counts as false. With no active run and an unrecognized status, the
        // row gets the neutral not-available label.
        if (!row.HasActiveRun.GetValueOrDefault() && status == SessionRunStatus.Unknown)
            return (T("NotAvailable"), StatusTone.Unknown);

        // Any display state other than Working or NeedsAttention falls through to Ready.
        return SessionRunState.GetDisplayState(row) switch
        {
            SessionDisplayState.Working => (Helpers.LocalizationHelper.GetString("SessionsPage_Status_Working"), StatusTone.Working),
            SessionDisplayState.NeedsAttention => (Helpers.LocalizationHelper.GetString("SessionsPage_Status_NeedsAttention"), StatusTone.Attention),
            _ => (Helpers.LocalizationHelper.GetString("SessionsPage_Status_Ready"), StatusTone.Ready)
        };
    }

    /// <summary>
    /// Archived rows never count as stopped with an error, even when their display state is
    /// NeedsAttention.
    /// </summary>
    public static bool HasStoppedWithError(SessionInfo row) => !row.Archived &&
        SessionRunState.GetDisplayState(row) == SessionDisplayState.NeedsAttention;

    public enum StatusTone { Working, Attention, Ready, Unknown }

    public static string KindLabel(string kind) => kind switch
    {
        "global" => T("KindGlobal"),
        "unknown" => T("KindUnknown"),
        "group" => T("KindGroup"),
        "direct" => T("KindDirect"),
        "channel" => T("KindChannel"),
        "thread" => T("KindThread"),
        "cron" => T("KindCron"),
        "subagent" => T("KindSubagent"),
        "main" => T("KindMain"),
        _ => T("KindOther")
    };

    public static string GroupByLabel(SessionsGroupBy mode) => mode switch
    {
        SessionsGroupBy.Category => T("GroupByCategory"),
        SessionsGroupBy.Owner => T("GroupByPerson"),
        SessionsGroupBy.Channel => T("GroupByChannel"),
        SessionsGroupBy.Kind => T("GroupByKind"),
        SessionsGroupBy.Agent => T("GroupByAgent"),
        SessionsGroupBy.Date => T("GroupByDate"),
        _ => T("GroupByNone")
    };

    /// <summary>
    /// Ungrouped groups get a label chosen by mode. For Owner grouping, the first row with a
    /// non-null owner names the group, and the raw group id is used when no row has one. Category,
    /// None and any other mode show the group id unchanged.
    /// </summary>
    public static string GroupLabel(SessionRowGroup group, SessionsGroupBy mode,
        IReadOnlyList<SessionsHubAgent> agents) => group.IsUngrouped
        ? mode switch { SessionsGroupBy.Category => T("Ungrouped"), SessionsGroupBy.Owner => T("Unassigned"),
            SessionsGroupBy.Date => T("DateNoActivity"), _ => T("GroupOther") }
        : mode switch
        {
            SessionsGroupBy.Owner => group.Rows.Select(row => row.Owner).FirstOrDefault(owner => owner is not null) is { } owner
                ? OwnerLabel(owner, agents) : group.Id,
            SessionsGroupBy.Channel => ChannelLabel(group.Id),
            SessionsGroupBy.Kind => KindLabel(group.Id),
            SessionsGroupBy.Agent => agents.FirstOrDefault(agent => agent.Id == group.Id)?.Name ?? group.Id,
            SessionsGroupBy.Date => group.Id switch
            {
                "today" => T("DateToday"), "yesterday" => T("DateYesterday"), "week" => T("DateThisWeek"),
                _ => T("DateOlder")
            },
            _ => group.Id
        };

    /// <summary>
    /// Tries the owner's own label first. For owners of type "agent" it then tries the matching
    /// agent's name, then the owner id, and finally the localized unassigned text.
    /// </summary>
    public static string OwnerLabel(SessionOwnerInfo owner, IReadOnlyList<SessionsHubAgent> agents) =>
        owner.Label
        ?? (owner.Type == "agent" ? agents.FirstOrDefault(agent => agent.Id == owner.Id)?.Name : null)
        ?? owner.Id
        ?? T("Unassigned");

    /// <summary>
    /// Channels are lowercased before matching. Any other non-empty channel gets its first letter
    /// capitalized, so "TELEGRAM" becomes "Telegram". An empty string maps to the "other" label.
    /// </summary>
    public static string ChannelLabel(string channel) => channel.ToLowerInvariant() switch
    {
        "imessage" => "iMessage",
        "whatsapp" => "WhatsApp",
        "sms" => "SMS",
        "webchat" => T("ChannelWebchat"),
        { Length: > 0 } value => char.ToUpperInvariant(value[0]) + value[1..],
        _ => T("GroupOther")
    };

    /// <summary>
    /// A null or empty reason gives an empty string. An unrecognized reason is returned as the raw
    /// code rather than a localized label.
    /// </summary>
    public static string ArchiveReason(string? reason) => reason switch
    {
        "manual" => T("ArchiveReasonManual"),
        "active-session-cap" => T("ArchiveReasonCap"),
        "age-retention" => T("ArchiveReasonAge"),
        "stale-dashboard" => T("ArchiveReasonStaleDashboard"),
        "restart-recovery" => T("ArchiveReasonRestart"),
        null or "" => "",
        _ => reason
    };

    /// <summary>
    /// Folds the placement lifecycle states into five buckets (starting, active, stopping,
    /// reclaimed, failed) plus local. Unknown states show as not available.
    /// </summary>
    public static string Placement(string state) => state switch
    {
        "requested" or "provisioning" or "syncing" or "starting" => T("PlacementStarting"),
        "active" => T("PlacementActive"),
        "draining" or "reconciling" => T("PlacementStopping"),
        "reclaimed" => T("PlacementReclaimed"),
        "failed" => T("PlacementFailed"),
        "local" => T("PlacementLocal"),
        _ => T("NotAvailable")
    };

    public static string Tokens(SessionInfo row)
    {
        // Counts of zero or less mean the value is unreported, not zero usage.
        if (row.InputTokens <= 0 && row.OutputTokens <= 0 && row.TotalTokens <= 0) return T("NotAvailable");
        // TotalTokens wins when it is positive. Otherwise input and output are added, so 1200 in
        // and 300 out with no total gives 1500, shown as "1.5K".
        var total = row.TotalTokens > 0 ? row.TotalTokens : row.InputTokens + row.OutputTokens;
        return row.ContextTokens <= 0 ? Compact(total) : F("TokensWithContext", Compact(total), Compact(row.ContextTokens));
    }

    /// <summary>
    /// Keeps at most one decimal and uses the current culture's decimal separator. For example,
    /// 12_340 gives "12.3K", 2_000_000 gives "2M", and 999 stays "999".
    /// </summary>
    public static string Compact(long value) => value switch
    {
        >= 1_000_000 => (value / 1_000_000.0).ToString("0.#", CultureInfo.CurrentCulture) + "M",
        >= 1_000 => (value / 1_000.0).ToString("0.#", CultureInfo.CurrentCulture) + "K",
        _ => value.ToString(CultureInfo.CurrentCulture)
    };

    public static string Count(int value)
    {
        // Words are used only when the UI language is English, and only for 0 through 9. Other
        // languages and larger numbers get culture-formatted digits.
        if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "en")
            return value.ToString(CultureInfo.CurrentCulture);
        return value switch
        {
            0 => "Zero", 1 => "One", 2 => "Two", 3 => "Three", 4 => "Four",
            5 => "Five", 6 => "Six", 7 => "Seven", 8 => "Eight", 9 => "Nine",
            _ => value.ToString(CultureInfo.CurrentCulture)
        };
    }

    public static (string Eyebrow, string Detail) MastCopy(SessionsHubState state)
    {
        // The worktrees tab is handled first and never reaches the session branches below.
        if (state.Tab == SessionsHubTab.Worktrees)
        {
            var gateway = string.IsNullOrWhiteSpace(state.GatewayName)
                ? T("WorktreesGatewayFallback") : state.GatewayName;
            var eyebrow = F("WorktreeMastTitle", gateway);
            if (!state.IsConnected) return (eyebrow, T("DisconnectedTitle"));
            var rows = state.Worktrees.Rows;
            // A null row list means nothing has loaded yet, so the detail text reports the load
            // state instead of counts.
            if (rows is null)
                return (eyebrow, state.Worktrees.Load switch
                {
                    SessionsHubLoad.Idle or SessionsHubLoad.Loading => T("Loading"),
                    SessionsHubLoad.Failed => T("WorktreesFailed"),
                    SessionsHubLoad.Unsupported => T("WorktreesUnsupported"),
                    _ => T("NotAvailable")
                });
            // The subtitle takes two counts: rows still present and rows marked removed.
            return (eyebrow, F("WorktreeMastSubtitle",
                rows.Count(row => !row.IsRemoved), rows.Count(row => row.IsRemoved)));
        }
        // When disconnected, the eyebrow shows the last successful load time if there was one.
        if (!state.IsConnected) return state.LastLoadedAtUtc is { } seen
            ? (F("HeroSessionsLastSeenAt", LastSeenTime(seen)), T("HeroSessionsDisconnectedDetail"))
            : (T("HeroSessionsDisconnected"), T("HeroSessionsDisconnectedDetail"));
        // The loading text only appears while no rows exist yet. During a reload that already has
        // rows, the code falls through and keeps showing counts.
        if (state.Load is SessionsHubLoad.Idle or SessionsHubLoad.Loading && state.Rows.Count == 0)
            return (T("Loading"), T("HeroSessionsLoadingDetail"));
        if (state.Load == SessionsHubLoad.Failed) return (T("LoadFailedTitle"), state.LoadError ?? T("NotAvailable"));
        if (state.Load == SessionsHubLoad.Unsupported) return (T("UnsupportedTitle"), T("Unsupported"));
        // An empty list is reported as "no matches" whenever a filter narrows the view: a narrowed
        // filter, an agent filter, or an archive filter other than Active. Otherwise it reports a
        // truly empty roster.
        if (state.Rows.Count == 0)
            return state.Filters.IsNarrowed || state.Filters.AgentId is not null || state.Filters.Status != SessionArchiveFilter.Active
                ? (T("HeroSessionsNoMatches"), T("HeroSessionsNoMatchesDetail"))
                : (T("HeroSessionsEmpty"), T("HeroSessionsEmptyDetail"));
        // The running count excludes archived rows, while the total beside it counts every loaded
        // row.
        var running = state.Rows.Count(row => !row.Archived &&
            SessionRunState.GetDisplayState(row) == SessionDisplayState.Working);
        return (F("HeroSessionsLoaded", Count(running), state.Rows.Count), T("Subtitle"));
    }

    public static string IconGlyph(string iconId) => iconId switch
    {
        "braces" => "\uE943",
        "book" => "\uE8F1",
        "monitor" => "\uE7F4",
        "bot" => "\uE99A",
        "kanban" => "\uF246",
        "coins" => "\uE9D9",
        _ => "\uE8BD"
    };

    /// <summary>
    /// Kinds not listed get null, which leaves the color choice to the caller.
    /// </summary>
    public static string? KindColor(string kind) => kind switch
    {
        "direct" or "main" => "blue",
        "thread" or "group" or "channel" => "cyan",
        "cron" => "green",
        "global" => "yellow",
        "subagent" => "purple",
        _ => null
    };

    public static string ChannelGlyph(string? channel) => channel?.ToLowerInvariant() switch
    {
        "webchat" or "web" => "\uE774",
        "discord" or "slack" or "teams" or "matrix" => "\uE716",
        "email" or "gmail" => "\uE715",
        "voice" or "phone" => "\uE767",
        _ => "\uE8BD"
    };

    /// <summary>
    /// Only the first character is uppercased and the rest is kept as is, so "blue" becomes "Blue".
    /// An empty id comes back unchanged.
    /// </summary>
    public static string Pascal(string id) => id.Length == 0 ? id : char.ToUpperInvariant(id[0]) + id[1..];

    /// <summary>
    /// For session owners, the callback resolves a title. A null result falls back to the raw owner
    /// id, and a missing id falls back to a generic session label.
    /// </summary>
    public static string WorktreeOwner(WorktreeRecord record, Func<string, string?> sessionTitle) => record.OwnerKind switch
    {
        "session" => record.OwnerId is { } id ? sessionTitle(id) ?? id : T("WorktreeOwnerSession"),
        "workboard" => T("WorktreeOwnerWorkboard"),
        "manual" => T("WorktreeOwnerManual"),
        _ => T("NotAvailable")
    };
}
