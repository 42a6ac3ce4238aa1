namespace EvdeVio.Presentation;

internal enum InboxSeverity
{
    Neutral,
    Warning,
    Error,
}
