using System.Text.Json;

namespace SelvaVia.Shared;

/// <summary>
/// One <c>toolCall</c> / <c>toolResult</c> block on a message's content array.
/// </summary>
public class ChatToolContentInfo
{
    public ChatToolActivityFacts? ActivityFacts { get; set; }

    /// <summary>The tool name; "tool" when none is set.</summary>
    public string ToolName { get; set; } = "tool";

    /// <summary>
    /// Defaults to the enum's zero value when never set.
    /// </summary>
    public ChatToolContentKind Kind { get; set; }

    public string? CallId { get; set; }

    public string? ParentCallId { get; set; }

    public string? ResultMessageId { get; set; }

    /// <summary>
    /// Independent of TruncationReason, which may stay null while this flag is true.
    /// </summary>
    public bool OutputTruncated { get; set; }

    public string? TruncationReason { get; set; }

    /// <summary>toolCall only: raw arguments element.</summary>
    public JsonElement? Args { get; set; }

    public string? Text { get; set; }

    public bool IsError { get; set; }

    public ChatToolHandoffInput? HandoffInput { get; set; }

    public ChatToolHandoffReceipt? HandoffReceipt { get; set; }

    public ChatToolResultDiffFacts? ResultDiffFacts { get; set; }
}
