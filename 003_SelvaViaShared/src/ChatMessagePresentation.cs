/*
 * Carries optional per-message presentation and provenance metadata as an immutable record, with
 * every parameter defaulting to null or false, and derives three read-only flags from those
 * fields.
 */
namespace SelvaVia.Shared;

public sealed record ChatMessagePresentation(
    string? Phase = null,
    string? RunId = null,
    string? MessageId = null,
    string? BlockId = null,
    bool TurnBoundary = false,
    string? SteerTargetRunId = null,
    string? ProvenanceKind = null,
    string? SourceTool = null,
    string? SourceSessionKey = null,
    string? JobId = null,
    string? ProvenanceRunId = null,
    string? AutomationKind = null,
    string? AutomationJobId = null,
    string? AutomationRunId = null,
    string? MirrorOrigin = null,
    bool RunTerminal = false,
    string? StopReason = null,
    bool Interrupted = false,
    bool VoiceTranscript = false,
    string? StreamItemId = null,
    string? SenderSession = null,
    string? SenderAgentId = null,
    string? SenderLabel = null,
    string? SourceRole = null,
    bool IsImported = false,
    ChatSkillChangeNotice? SkillChanges = null,
    bool LegacySkillNotice = false,
    ChatModelFallbackNotice? ModelFallback = null,
    ChatRunFailureNotice? RunFailure = null,
    string? PluginSteeringName = null)
{
    /// <summary>
    /// True when any of the four notice fields is present; the legacy skill notice counts even
    /// without a SkillChanges value.
    /// </summary>
    public bool HasStructuredNotice =>
        RunFailure is not null || SkillChanges is not null || LegacySkillNotice || ModelFallback is not null;

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is three alternatives; the cron-provenance
    /// case rejects only empty IDs, while the automation case also rejects whitespace-only IDs such
    /// as " ".
    /// </summary>
    public bool IsIndependent =>
        ProvenanceKind == "inter_session"
            && SourceTool == "sessions_send"
        || ProvenanceKind == "internal_system"
            && SourceTool == "cron"
            && !string.IsNullOrEmpty(JobId)
            && !string.IsNullOrEmpty(ProvenanceRunId)
            && !string.IsNullOrEmpty(SourceSessionKey)
        || AutomationKind == "cron"
            && !string.IsNullOrWhiteSpace(AutomationJobId)
            && !string.IsNullOrWhiteSpace(AutomationRunId);

    /// <summary>
    /// The string comparison is ordinal, so only an exact lowercase "error" counts.
    /// </summary>
    public bool EndsInFailure => Interrupted || StopReason == "error";
}
