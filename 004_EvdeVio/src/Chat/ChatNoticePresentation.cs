/*
 * Turns chat message presentation data into notice kinds and display strings for the chat
 * timeline. Classify picks one kind by checking structured fields in a fixed priority order, and
 * KindOf, ResolveSystem and StartsTurn build on that choice or on the same internal-system-user
 * test. System notices get their label, body, icon and collapse state from a table keyed by source
 * tool, and any non-empty "plugin:" tool shares one steering kind. Text comes from a
 * caller-supplied localize(key, fallback) function, and placeholders go through Format, which
 * tolerates malformed templates.
 */
using System.Globalization;
using SelvaVia.Chat;
using SelvaVia.Shared;

namespace EvdeVio.Chat;

public static class ChatNoticePresentation
{
    /// <summary>
    /// Character budget for the combined "label: summary" text that ResolveSystem puts on a single
    /// collapsed row.
    /// </summary>
    public const int StatusSummaryMaxLength = 64;
    /// <summary>
    /// Longest first line RunFailureLead will show above the disclosure.
    /// </summary>
    public const int RunFailureLeadMaxLength = 240;
    /// <summary>
    /// A user entry with this provenance, or the inter-session one below, does not end a
    /// run-failure streak; IsInternalSystemUser also requires this value.
    /// </summary>
    private const string InternalSystemProvenance = "internal_system";
    private const string InterSessionProvenance = "inter_session";
    private const string PluginSourcePrefix = "plugin:";
    private const string SystemTextPrefix = "[System] ";

    /// <summary>
    /// Display settings for one source tool. When LabelKey is null, ResolveSystem uses the plugin
    /// name as the label. When SummaryKey is set, the localized summary replaces the message text,
    /// and Classify treats the notice as System even if the text is blank.
    /// </summary>
    private sealed record SystemKind(
        string? LabelKey = null,
        string? LabelFallback = null,
        string? SummaryKey = null,
        string? SummaryFallback = null,
        bool CollapsedBody = false,
        bool StartsTurn = true,
        ChatSystemNoticeIcon Icon = ChatSystemNoticeIcon.Cpu,
        bool ShowTimestamp = false);

    /// <summary>
    /// With the ordinal comparer, tool names must match exactly, including case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SystemKind> s_systemKinds =
        new Dictionary<string, SystemKind>(StringComparer.Ordinal)
        {
            ["cron"] = new("Chat_Notice_Automation", "Automation", CollapsedBody: true),
            ["cron_failure_repair"] = new("Chat_Notice_AutomationRecovery", "System · automation recovery",
                "Chat_Notice_AutomationFailed", "Automation failed."),
            ["restart-sentinel"] = new("Chat_Notice_GatewayRestarted", "System · Gateway restarted"),
            ["cli_harness_context"] = new("Chat_Notice_InjectedContext", "System · injected context",
                CollapsedBody: true, StartsTurn: false),
            ["claude_cli_task_notification"] = new("Chat_Notice_BackgroundTask", "System · background task",
                CollapsedBody: true, StartsTurn: false),
        };
    /// <summary>
    /// Shared by every "plugin:&lt;name&gt;" tool. It has no label key, so the label is the
    /// plugin's name.
    /// </summary>
    private static readonly SystemKind s_pluginSteering = new(
        CollapsedBody: true, StartsTurn: false, Icon: ChatSystemNoticeIcon.Compass, ShowTimestamp: true);

    /// <summary>
    /// The order of checks sets priority: a presentation carrying both RunFailure and SkillChanges
    /// is a RunFailure. Structured notices are decided before the provenance test.
    /// </summary>
    public static ChatNoticeKind Classify(ChatMessagePresentation? presentation, string? text)
    {
        if (presentation == null) return ChatNoticeKind.None;
        if (presentation.RunFailure != null) return ChatNoticeKind.RunFailure;
        if (presentation.SkillChanges != null) return ChatNoticeKind.SkillLearned;
        // A legacy skill notice with blank text is hidden rather than shown empty.
        if (presentation.LegacySkillNotice)
            return string.IsNullOrWhiteSpace(text) ? ChatNoticeKind.Hidden : ChatNoticeKind.LegacySkill;
        if (presentation.ModelFallback != null) return ChatNoticeKind.ModelFallback;
        if (!IsInternalSystemUser(presentation)) return ChatNoticeKind.None;
        if (presentation.SourceTool == "restart") return ChatNoticeKind.Hidden;
        // For example, text "[System] " strips to empty, so the notice is Hidden unless its kind
        // supplies its own summary.
        if (ResolveKind(presentation.SourceTool)?.SummaryKey != null || !string.IsNullOrWhiteSpace(StripSystemPrefix(text)))
            return ChatNoticeKind.System;
        return ChatNoticeKind.Hidden;
    }

    /// <summary>
    /// Plain text for an entry of the given kind; for example, a model fallback reads "a → b".
    /// </summary>
    public static string EntryText(ChatNoticeKind kind, ChatMessagePresentation? presentation, string? text)
        => kind switch
        {
            ChatNoticeKind.RunFailure => presentation?.RunFailure?.Summary ?? string.Empty,
            ChatNoticeKind.SkillLearned => string.Join(", ", presentation?.SkillChanges?.Skills.Select(skill => skill.Name) ??
                                                             Array.Empty<string>()),
            ChatNoticeKind.ModelFallback => presentation?.ModelFallback is { } fb
                ? fb.FromModel + " → " + fb.ToModel
                : text ?? string.Empty,
            ChatNoticeKind.System => StripSystemPrefix(text),
            _ => text ?? string.Empty
        };

    /// <summary>
    /// Only bare internal-system user messages start a turn, and never "restart" ones. Listed kinds
    /// use their flag, and unlisted or unknown tools default to true.
    /// </summary>
    public static bool StartsTurn(ChatMessagePresentation? presentation)
        => presentation is { HasStructuredNotice: false } &&
           IsInternalSystemUser(presentation) &&
           presentation.SourceTool != "restart" &&
           (ResolveKind(presentation.SourceTool)?.StartsTurn ?? true);

    public static ChatNoticeKind KindOf(ChatTimelineItem entry,
        IReadOnlyDictionary<string, ChatEntryMetadata>? metadata)
    {
        if (entry.Kind != ChatTimelineItemKind.Notice) return ChatNoticeKind.None;
        // The entry's own presentation wins; the metadata lookup by id is only a fallback.
        var kind = Classify(entry.Presentation ?? metadata?.GetValueOrDefault(entry.Id)?.Presentation, entry.Text);
        // Hidden collapses to None so callers see a single "not a notice" value.
        return kind != ChatNoticeKind.Hidden ? kind : ChatNoticeKind.None;
    }

    public static ChatSystemNoticeView? ResolveSystem(ChatMessagePresentation? presentation, string? text,
        Func<string, string, string> localize)
    {
        // Returns null for anything Classify would not render as a System notice.
        if (presentation == null || Classify(presentation, text) != ChatNoticeKind.System) return null;
        var kind = ResolveKind(presentation.SourceTool);
        var body = kind?.SummaryKey != null
            ? localize(kind.SummaryKey, kind.SummaryFallback!)
            : StripSystemPrefix(text);
        // Known kinds with a key get a localized label, plugin kinds get the plugin name, and
        // unknown tools get the generic "System".
        var label = kind != null
            ? (kind.LabelKey != null ? localize(kind.LabelKey, kind.LabelFallback!) : PluginName(presentation))
            : localize("Chat_Notice_System", "System");
        var collapsed = kind?.CollapsedBody ?? false;
        // A localized one-line summary that fits the collapsed row's budget joins
        // the label and hides the expander; a longer or multiline one falls back
        // to the generic label with a collapsed body.
        if (kind?.SummaryKey != null)
        {
            // For example, "System · automation recovery: Automation failed." is 48 characters, so
            // it fits. It becomes the label, with an empty body and no expander.
            var combined = label + ": " + body;
            // Besides CR and LF, the Unicode line and paragraph separators also count as
            // multiline.
            var fits = combined.Length <= StatusSummaryMaxLength &&
                       combined.IndexOfAny(['\r', '\n', '\u2028', '\u2029']) < 0;
            label = fits ? combined : localize("Chat_Notice_System", "System");
            body = fits ? string.Empty : body;
            collapsed = !fits;
        }
        return new ChatSystemNoticeView(
            label, body, kind?.Icon ?? ChatSystemNoticeIcon.Cpu, collapsed,
            kind?.ShowTimestamp ?? false);
    }

    /// <summary>
    /// Picks the restored or the fallback template, then fills in the from and to models.
    /// </summary>
    public static string FallbackLabel(ChatModelFallbackNotice fallback, Func<string, string, string> localize)
        => Format(fallback.Restored
            ? localize("Chat_ModelFallback_Restored", "Returned to selected model: {0} → {1}")
            : localize("Chat_ModelFallback_Event", "Model fallback: {0} → {1}"),
            fallback.FromModel, fallback.ToModel);

    /// <summary>
    /// The reason is trimmed and its underscores become spaces, so "rate_limit" shows as "rate
    /// limit"; a blank reason gives null.
    /// </summary>
    public static string? FallbackReason(ChatModelFallbackNotice fallback, Func<string, string, string> localize)
        => !string.IsNullOrWhiteSpace(fallback.Reason)
            ? Format(localize("Chat_ModelFallback_Reason", "Reason: {0}"), fallback.Reason.Trim().Replace('_', ' '))
            : null;

    public static string RunFailureTitle(ChatRunFailureNotice failure, Func<string, string, string> localize)
    {
        // A provider-specific title needs both a named provider and an auth or billing reason; any
        // other case gets the generic title.
        if (!string.IsNullOrWhiteSpace(failure.CauseProvider))
        {
            if (failure.FailoverReason is "auth" or "auth_permanent")
                return Format(localize("Chat_RunFailure_CredentialsRejected",
                    "{0} didn’t accept the saved credentials"), failure.CauseProvider);
            if (failure.FailoverReason == "billing")
                return Format(localize("Chat_RunFailure_BillingProblem",
                    "{0} reports a billing problem"), failure.CauseProvider);
        }
        return localize("Chat_RunFailure_Title", "Couldn’t finish this reply");
    }

    // The first line of a multi-line summary, when short enough, is a readable
    // lead above the disclosure; anything else stays disclosure-only.
    public static string? RunFailureLead(string summary)
    {
        // For example, "Timeout\r\nstack…" gives the lead "Timeout". A single-line summary equals
        // its first line, so it returns null.
        var trimmed = summary.Trim();
        var firstLine = trimmed.Split('\n')[0].TrimEnd('\r');
        return firstLine.Length <= RunFailureLeadMaxLength && firstLine != trimmed ? firstLine : null;
    }

    /// <summary>
    /// Any action other than the three listed is described as Restored.
    /// </summary>
    public static string SkillVerb(ChatSkillChangeAction action, Func<string, string, string> localize)
        => action switch
        {
            ChatSkillChangeAction.Create => localize("Chat_SkillLearned_Created", "Created"),
            ChatSkillChangeAction.Update => localize("Chat_SkillLearned_Updated", "Updated"),
            ChatSkillChangeAction.Archive => localize("Chat_SkillLearned_Archived", "Archived"),
            _ => localize("Chat_SkillLearned_Restored", "Restored"),
        };

    /// <summary>
    /// A blank summary gives no tooltip at all.
    /// </summary>
    public static string? SkillToolTip(ChatSkillChange skill)
        => !string.IsNullOrWhiteSpace(skill.Summary) ? skill.Summary.Trim() : null;

    // Screen-reader text for a pill: verb, name, then summary when one was
    // reported — exactly the tooltip's information, available without hover.
    public static string SkillAccessibleName(ChatSkillChange skill, Func<string, string, string> localize)
        => SkillVerb(skill.Action, localize) + " " + skill.Name +
           (string.IsNullOrWhiteSpace(skill.Summary) ? string.Empty : ": " + skill.Summary.Trim());

    // One backward pass groups consecutive same-turn failures with identical
    // summaries; a real user message ends the streak.
    public static ChatRunFailureStreaks ProjectRunFailureStreaks(
        IReadOnlyList<ChatTimelineItem> entries, IReadOnlyDictionary<string, ChatEntryMetadata>? metadata)
    {
        // Both collections are created lazily and stay null when nothing repeats, so the shared
        // Empty result is returned.
        HashSet<string>? repeats = null;
        Dictionary<string, int>? counts = null;
        string? leaderId = null, leaderSummary = null;
        // Because the scan runs backward, the latest failure in a streak becomes the leader and
        // earlier identical ones are marked as repeats.
        for (var index = entries.Count - 1; index >= 0; index--)
        {
            var entry = entries[index];
            var presentation = entry.Presentation ?? metadata?.GetValueOrDefault(entry.Id)?.Presentation;
            if (entry.Kind == ChatTimelineItemKind.User &&
                presentation?.ProvenanceKind is not (InterSessionProvenance or InternalSystemProvenance))
            {
                // A real user message clears the leader, so failures from different turns are
                // never merged. leaderSummary can stay stale because a null leaderId blocks any
                // match.
                leaderId = null;
                continue;
            }
            // Assistant replies and other notices are skipped without breaking the streak.
            if (entry.Kind != ChatTimelineItemKind.Notice || presentation?.RunFailure is not { } failure)
                continue;
            if (leaderId != null && leaderSummary == failure.Summary)
            {
                counts ??= new Dictionary<string, int>(StringComparer.Ordinal);
                // The count starts at 1 for the leader itself. Three identical failures give the
                // leader a count of 3 and put two ids in repeats.
                counts[leaderId] = counts.GetValueOrDefault(leaderId, 1) + 1;
                repeats ??= new HashSet<string>(StringComparer.Ordinal);
                repeats.Add(entry.Id);
            }
            else
            {
                // A different summary starts a new streak, led by this entry.
                leaderId = entry.Id;
                leaderSummary = failure.Summary;
            }
        }
        // counts is non-null here because it is always filled alongside repeats.
        return repeats == null ? ChatRunFailureStreaks.Empty : new(repeats, counts!);
    }

    /// <summary>
    /// Independent messages are excluded even when their provenance and role match.
    /// </summary>
    private static bool IsInternalSystemUser(ChatMessagePresentation presentation)
        => presentation.ProvenanceKind == InternalSystemProvenance &&
           presentation.SourceRole == "user" && !presentation.IsIndependent;

    private static SystemKind? ResolveKind(string? sourceTool)
    {
        // A bare "plugin:" with no name is not a plugin and falls through to the table lookup.
        if (sourceTool?.StartsWith(PluginSourcePrefix, StringComparison.Ordinal) == true &&
            sourceTool.Length > PluginSourcePrefix.Length)
            return s_pluginSteering;
        return sourceTool != null ? s_systemKinds.GetValueOrDefault(sourceTool) : null;
    }

    /// <summary>
    /// An explicit steering name wins; otherwise the name is the tool id with the prefix cut off.
    /// </summary>
    private static string PluginName(ChatMessagePresentation presentation)
        => presentation.PluginSteeringName ?? presentation.SourceTool?[PluginSourcePrefix.Length..] ?? string.Empty;

    /// <summary>
    /// Only the exact, case-sensitive "[System] " prefix, including its trailing space, is removed;
    /// null becomes empty.
    /// </summary>
    private static string StripSystemPrefix(string? text)
        => text is { } value && value.StartsWith(SystemTextPrefix, StringComparison.Ordinal)
            ? value[SystemTextPrefix.Length..]
            : text ?? string.Empty;

    // Localizer placeholders are author-controlled; malformed ones fall back
    // to the always-safe plain join instead of throwing in UI rendering code.
    private static string Format(string format, params object[] values)
    {
        // If the template is malformed, the values are joined with arrows instead, giving "a → b"
        // for two models.
        try { return string.Format(CultureInfo.CurrentCulture, format, values); }
        catch (FormatException) { return string.Join(" → ", values); }
    }
}
