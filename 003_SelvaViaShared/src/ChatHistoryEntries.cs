using System.Text.Json;

namespace SelvaVia.Shared;

/// <summary>One message of a chat-history page.</summary>
public sealed class ChatMessageInfo
{
    public string? Id { get; set; }
    public string Role { get; set; } = "";
    public string Text { get; set; } = "";
    public long? TimestampMs { get; set; }
    public IReadOnlyList<ChatMessageContentPartInfo> Content { get; set; } = Array.Empty<ChatMessageContentPartInfo>();
}

/// <summary>One agent event of a run.</summary>
public sealed class AgentEventInfo
{
    public string RunId { get; init; } = "";
    public string Stream { get; init; } = "";
    public long Seq { get; init; }
    public long? TimestampMs { get; init; }
    public JsonElement Data { get; init; }
}
