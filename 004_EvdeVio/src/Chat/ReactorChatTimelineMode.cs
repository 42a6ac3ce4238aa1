namespace EvdeVio.Chat;

/// <summary>Whether the timeline fills a chat window or sits in a compact surface.</summary>
public enum ReactorChatTimelineMode
{
    Full,
    Compact,
}
