namespace EvdeVio.Chat;

/// <summary>Output throughput per conversation, raising ThroughputChanged with the thread whose numbers moved.</summary>
internal interface IChatThroughputSource
{
    event Action<string?>? ThroughputChanged;

    ChatThroughputStats GetThroughput(string? threadId);
}

internal sealed record ChatContextUsageIndicatorProps(
    ChatContextUsage? Usage,
    string? ThreadId,
    IChatThroughputSource? Throughput,
    bool TurnActive,
    double ViewportWidth);
