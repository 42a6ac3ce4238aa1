namespace SelvaVia.Shared.Sessions;

/// <summary>
/// A pending user confirmation for a destructive session action — never a bare yes/no.
/// </summary>
/// <param name="Kind">The action the user asked for.</param>
/// <param name="SessionName">The session it applies to, as the user sees it.</param>
/// <param name="Title">The resolved dialog title, e.g. <c>Delete “Scratch”?</c>.</param>
/// <param name="Body">What will become lost or unavailable.</param>
/// <param name="ConfirmLabel">The destructive button label.</param>
/// <param name="IsDestructive">Whether the confirm button carries the destructive role.</param>
public sealed record SessionActionPrompt(
    SessionActionKind Kind,
    string SessionName,
    string Title,
    string Body,
    string ConfirmLabel,
    bool IsDestructive);
