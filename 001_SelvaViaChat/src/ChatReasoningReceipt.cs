/*
 * Records per-run output token counts and receipts linking a run's reasoning to a message.
 */
namespace SelvaVia.Chat;

public sealed record ChatRunUsage(
    string RunId,
    long? OutputTokens = null,
    int Sequence = 0);

public sealed record ChatReasoningReceipt(
    string RunId,
    string MessageId,
    bool Persisted = false);
