namespace EvdeVio.Presentation;

internal enum InboxBadgeTone
{
    None,
    Attention,
    Warning,
    Accent,
}
