namespace EvdeVio.Presentation;

public enum HubSearchTargetKind
{
    Dashboard,
    Session,
    /// <summary>A hub page: Value is its navigation tag, Focus what the page reveals.</summary>
    Page,
}
