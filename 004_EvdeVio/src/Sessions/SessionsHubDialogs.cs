/*
 * Holds the state of one sessions hub dialog as an immutable record: its Kind decides which
 * init-only fields matter, and Completion is typed to the dialog itself so the result arrives as a
 * dialog value.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SelvaVia.Shared.Sessions;

namespace EvdeVio.Sessions;

internal sealed record SessionsHubDialog(
    SessionsHubDialogKind Kind,
    string Title,
    string Body,
    string ConfirmLabel,
    bool Destructive,
    TaskCompletionSource<SessionsHubDialog> Completion)
{
    public string Text { get; init; } = "";
    public string Placeholder { get; init; }
    public string InputLabel { get; init; }
    public string Icon { get; init; } = "\uE73E";
    public IReadOnlyList<SessionsHubDialogFact> Facts { get; init; } = [];
    public string NoteTitle { get; init; }
    public string NoteMessage { get; init; }
    public string Repo { get; init; } = "";
    public string Name { get; init; } = "";
    public string BaseRef { get; init; } = "";
    public IReadOnlyList<string> Branches { get; init; } = [];
    public string Status { get; init; }

    /// <summary>
    /// Values are trimmed first, so whitespace-only input fails; NewWorktree also requires the
    /// trimmed Name to pass WorktreesProjection.IsValidName, and every other kind counts as valid.
    /// </summary>
    public bool IsValid => Kind switch
    {
        SessionsHubDialogKind.Prompt => Text.Trim().Length > 0,
        SessionsHubDialogKind.NewWorktree => Repo.Trim().Length > 0 && WorktreesProjection.IsValidName(Name.Trim()),
        _ => true,
    };
}

internal sealed record SessionsHubAgent(string Id, string Name, string? Emoji = null);
