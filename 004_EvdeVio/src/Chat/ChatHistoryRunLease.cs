/*
 * Holds run and session IDs, an optional start sequence, and three transcript boundary fields that
 * default to null.
 */
namespace EvdeVio.Chat;

internal sealed record ChatHistoryRunLease(
    string RunId,
    string SessionId,
    long? StartSequence,
    long? TranscriptTurnGeneration = null,
    int? TranscriptBoundarySequence = null,
    string? TranscriptBoundaryMessageId = null);
