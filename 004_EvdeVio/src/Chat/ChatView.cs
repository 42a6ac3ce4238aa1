namespace EvdeVio.Chat;

/// <summary>
/// Value equality makes two states with the same flag and placeholder compare equal.
/// </summary>
internal readonly record struct ChatHelperComposerState(bool Hidden, string Placeholder);

/// <summary>
/// One rendered, already admitted exchange in the Ask SelvaVia history.
/// </summary>
public sealed record AskSelvaViaEntry(
    long Id,
    AskSelvaViaEntryKind Kind,
    string Text,
    bool IsHistory,
    bool OutcomeUnknown = false,
    bool NotSent = false);
