/*
 * Carries a thread ID, three generation counters and an optional session ID; record equality
 * compares all fields.
 */
namespace EvdeVio.Chat;

internal sealed record ChatHistoryCommitToken(
    string ThreadId,
    long ConnectionGeneration,
    long ResetGeneration,
    long ReplacementGeneration,
    string? SessionId = null);
