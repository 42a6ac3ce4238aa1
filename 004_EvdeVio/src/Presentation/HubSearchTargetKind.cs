namespace EvdeVio.Presentation;

public enum HubSearchTargetKind
{
    Dashboard,
    Session,
}
