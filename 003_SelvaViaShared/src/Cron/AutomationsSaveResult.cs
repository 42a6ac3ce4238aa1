using System.Collections.Generic;

namespace SelvaVia.Shared.Cron;

/// <summary>
/// Closed result of a save attempt. Five outcomes cover the
/// full save surface:
///
/// <list type="bullet">
///   <item><see cref="Saved"/> — write succeeded; carries the persisted
///     <see cref="CronJob"/> so the caller can re-render from the
///     authoritative shape.</item>
///   <item><see cref="Invalid"/> — preflight validation reported one or
///     more field-level errors, keyed by <see cref="CronFormField"/>.</item>
///   <item><see cref="Conflict"/> — optimistic-concurrency miss; carries
///     the latest persisted <see cref="CronJob"/>.</item>
///   <item><see cref="Failed"/> — the write failed; carries a message
///     describing the failure.</item>
///   <item><see cref="MissingRevision"/> — the save request arrived
///     without a baseline revision although one was required. Distinct
///     from <see cref="Conflict"/> (a revision mismatch) and from
///     <see cref="Failed"/> (a write failure).
///   </item>
/// </list>
///
/// Every save-path outcome is exhaustively pattern-matchable, with no
/// generic <c>Status</c> string round-trip.
/// </summary>
public abstract record AutomationsSaveResult
{
    public sealed record Saved(CronJob Job) : AutomationsSaveResult;

    /// <summary>
    /// Record equality compares Errors with its own Equals, which is reference-based for ordinary
    /// dictionaries, so equal error entries in separate dictionaries need not make two Invalid
    /// results equal.
    /// </summary>
    public sealed record Invalid(
        IReadOnlyDictionary<CronFormField, CronFormError> Errors
    ) : AutomationsSaveResult;

    /// <summary>
    /// Only the persisted version travels here; the rejected edits are not carried.
    /// </summary>
    public sealed record Conflict(CronJob Latest) : AutomationsSaveResult;

    public sealed record Failed(string Message) : AutomationsSaveResult;

    /// <summary>
    /// With no positional members, any two MissingRevision instances compare equal, so callers can
    /// match on the type or on a single shared instance.
    /// </summary>
    public sealed record MissingRevision : AutomationsSaveResult;
}
