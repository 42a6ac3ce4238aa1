using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared.Cron;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace EvdeVio.Automations;

/// <summary>The cron editor modes.</summary>
internal enum EditorMode
{
    /// <summary>Create a new automation.</summary>
    Create,

    /// <summary>Edit an existing automation.</summary>
    Edit,

    /// <summary>Create a copy of an existing automation.</summary>
    Clone
}

/// <summary>
/// Immutable per-session editor state: the mode, the current form, the source
/// job and a session <c>Nonce</c>. It also holds the form the session started
/// with, the validation errors, the save status and an optional banner.
/// </summary>
internal sealed record EditorSession(
    EditorMode Mode,
    CronJobForm Form,
    CronJob? Source,
    long Nonce)
{
    /// <summary>
    /// The draft bucket this session overlays and persists to. "new" for
    /// create, the job id for edit, "copy:{id}" for clone.
    /// </summary>
    public string DraftKey => Mode switch
    {
        EditorMode.Create => "new",
        EditorMode.Clone => "copy:" + Source!.Id,
        _ => Source!.Id
    };

    /// <summary>The form the session started with.</summary>
    public CronJobForm InitialForm { get; init; } = Form;

    public string Scope { get; init; } = "";

    public bool RestoredDraft { get; init; }

    public bool Submitted { get; init; }

    /// <summary>
    /// Init-only like the other flags; it changes only through a `with` copy, which keeps every
    /// property not set there.
    /// </summary>
    public bool Saving { get; init; }

    /// <summary>
    /// Defaults to a shared empty immutable map, so callers need no null check; empty means no
    /// field has an error.
    /// </summary>
    public IReadOnlyDictionary<CronFormField, CronFormError> Errors { get; init; } =
        ImmutableDictionary<CronFormField, CronFormError>.Empty;

    /// <summary>
    /// Null means no banner.
    /// </summary>
    public (string Title, string Message, InfoBarSeverity Severity)? Banner { get; init; }
}
