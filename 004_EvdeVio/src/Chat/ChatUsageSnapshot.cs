/*
 * Holds input, output, total and context token counts as long values.
 */
namespace EvdeVio.Chat;

internal sealed record ChatUsageSnapshot(
    long InputTokens,
    long OutputTokens,
    long TotalTokens,
    long ContextTokens);
