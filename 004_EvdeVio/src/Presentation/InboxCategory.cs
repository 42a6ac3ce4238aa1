namespace EvdeVio.Presentation;

internal enum InboxCategory
{
    Approvals,
    Mentions,
    Automations,
    System,
}
