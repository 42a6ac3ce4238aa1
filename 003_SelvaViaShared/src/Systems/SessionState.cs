namespace SelvaVia.Shared.Systems;

/// <summary>
/// Placement-centric session state.
/// </summary>
public enum SessionPlacementState
{
    /// No surface bound anywhere.
    Unassigned,
    /// Placed on a kiosk device.
    Device,
    /// Placed on an agent-bridge device.
    AgentBridge,
    /// Suspended after being idle.
    IdleSuspended,
    /// Subscription only, no surface binding.
    Headless
}

/// <summary>
/// Kind of relation between sessions.
/// </summary>
public enum SessionRelationKind
{
    /// <summary>
    /// Parent has value zero and so is the default; reordering members changes their numeric
    /// values.
    /// </summary>
    Parent,
    Manages,
    Worktree,
    Issue,
    Todo
}
