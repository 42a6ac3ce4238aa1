namespace EvdeVio.Chat;

/// <summary>Display data for one system notice.</summary>
public sealed record ChatSystemNoticeView(
    string Label,
    string Text,
    ChatSystemNoticeIcon Icon,
    bool Collapsed,
    bool ShowTimestamp);
