namespace EvdeVio.Chat;

/// <summary>
/// Describes a region of code that should receive a semantic portion of the
/// chat code theme.
/// </summary>
internal readonly record struct ChatCodeSpan(int Start, int Length, ChatCodeRole Role);
