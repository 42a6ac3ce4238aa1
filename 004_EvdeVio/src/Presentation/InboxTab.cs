namespace EvdeVio.Presentation;

public enum InboxTab
{
    All,
    Approvals,
    Mentions,
    Automations,
    System,
}
