namespace SelvaVia.Shared.Systems;

/// <summary>
/// Placement-centric session state.
/// </summary>
public enum SessionPlacementState
{
    Unknown,
    NotRequested,
    Local,
    Requested,
    Provisioning,
    Syncing,
    Starting,
    Active,
    Transitioning,
    Draining,
    Reconciling,
    Reclaimed,
    Failed
}

/// <summary>
/// Kind of relation between sessions.
/// </summary>
public enum SessionRelationKind
{
    Gateway,
    ExecBinding,
    Placement,
    Move,
    Runner
}
