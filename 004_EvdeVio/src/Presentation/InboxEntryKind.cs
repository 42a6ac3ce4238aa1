namespace EvdeVio.Presentation;

public enum InboxEntryKind
{
    Mention,
    Approval,
    Error,
    Warning,
    Outbox,
    UpdateError,
    UpdateWarning,
    AccessRequest,
}
