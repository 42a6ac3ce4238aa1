using SelvaVia.Shared;

namespace SelvaVia.Chat;

public sealed record ChatThread
{
    public string Id { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string? AgentId { get; init; }
    public ChatThreadStatus Status { get; init; }
    public ChatActivity Activity { get; init; }
    public string? CurrentActivity { get; init; }
    public string? ModelProvider { get; init; }
    public string? Model { get; init; }
    public string? ThinkingLevel { get; init; }
    public ThinkingContext? ThinkingContext { get; init; }
    public ThinkingContext? ThinkingDefaults { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public long? SessionCreatedAtMs { get; init; }
    public long? EndedAt { get; init; }
    public long? RuntimeMs { get; init; }
    public bool IsArchived { get; init; }
    public bool IsBackground { get; init; }
    public bool IsChannelSession { get; init; }
    public string? ParentSessionKey { get; init; }
    public bool IsSubagent => !string.IsNullOrWhiteSpace(ParentSessionKey);
    public string? RunStatus { get; init; }
    public string? SubagentRunState { get; init; }
    public int? BackgroundProcessCount { get; init; }
    public bool WaitingForSubagents { get; init; }
    public bool LastRunStopped { get; init; }
    public string? LastRunId { get; init; }
    public long InputTokens { get; init; }
    public long OutputTokens { get; init; }
    public long TotalTokens { get; init; }
    public long ContextTokens { get; init; }

    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? Id : Title;
}
