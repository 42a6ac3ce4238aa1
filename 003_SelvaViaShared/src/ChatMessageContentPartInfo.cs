namespace SelvaVia.Shared;

/// <summary>Ordered assistant content block retained from a raw chat-history message.</summary>
public class ChatMessageContentPartInfo
{
    public ChatMessageContentPartKind Kind { get; set; }

    /// <summary>Text content only.</summary>
    public string? Text { get; set; }

    /// <summary>
    /// Tool content only; Kind decides which of Text, Tool or Media applies, and nothing here
    /// enforces it.
    /// </summary>
    public ChatToolContentInfo? Tool { get; set; }

    /// <summary>Media content only.</summary>
    public ChatMediaContentInfo? Media { get; set; }

    public string? Phase { get; set; }

    public string? TextSignatureId { get; set; }
}
