using SelvaVia.Shared;

namespace EvdeVio.Chat;

/// <summary>
/// What the chat keeps beside a timeline entry: its presentation facts, when it was written, the
/// run that was live for it, and the token and context counts its turn reported.
/// </summary>
public sealed record ChatEntryMetadata
{
    public ChatMessagePresentation? Presentation { get; init; }
    public DateTimeOffset? Timestamp { get; init; }
    public string? LiveRunId { get; init; }
    public long? HandoffStartTimestampMs { get; init; }
    public int? InputTokens { get; init; }
    public int? OutputTokens { get; init; }
    public int? ResponseTokens { get; init; }
    public int? ContextPercent { get; init; }
    public int? ContextTokens { get; init; }
}
