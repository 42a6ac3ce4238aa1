using SelvaVia.Shared;

namespace SelvaVia.Chat;

/// <summary>
/// Completed tool progress remains attributable to its requested model group
/// until the visible handoff corresponding to that group is rendered.
/// </summary>
public record ChatPendingToolOutcome(
    string Text,
    ChatToolCallStatus Status,
    long Sequence,
    ChatToolErrorTextQuality ErrorTextQuality = ChatToolErrorTextQuality.Unspecified,
    ChatToolHandoffReceipt HandoffReceipt = null,
    // Opaque typed result reference (file-chip prerequisite). Travels through
    // the pending->handoff overlay and commits with the handoff only; never
    // recorded/snapshotted/exported/rendered.
    ChatToolResultReference ResultReference = null,
    // Opaque typed diff-preview facts from a trusted producer. Same
    // non-transcript lane as ResultReference: it travels through the
    // pending->handoff overlay and commits with the handoff only
    // (overlay-only/unrecorded), is never snapshotted into
    // the transcript store, never exported, and never rendered. Prose mining /
    // ToolResultDisplay chrome extraction is forbidden; the facts are
    // best-effort and a nil value simply leaves the
    // boring non-diff/no-checkpoint rendering unchanged.
    ChatToolResultDiffFacts DiffFacts = null,
    // Opaque typed active-tool telemetry. Carries extension
    // work facts (browser/search progress, attempts, proxies, typed rejections)
    // through the pending->handoff overlay and commits with the handoff only;
    // it never rides ChatToolEvent, is never snapshotted/exported/rendered by
    // the relay, and is free to use ruleset/output-budget wording. A nil value
    // leaves base tool progress binding/rendering unchanged.
    ChatToolActivityFacts ActivityFacts = null);
