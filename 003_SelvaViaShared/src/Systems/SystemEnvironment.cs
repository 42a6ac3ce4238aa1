/*
 * Immutable snapshot of one system environment: identity, connection status and timestamps,
 * capabilities, desktop state, issues and worker metadata, plus a node id derived from the Id.
 */
using System;
using System.Collections.Generic;

namespace SelvaVia.Shared.Systems;

public sealed record SystemEnvironment
{
    public required string Id { get; init; }
    public required string Type { get; init; }
    public string? Label { get; init; }
    public SystemStatus Status { get; init; }
    public string? Platform { get; init; }
    public DateTimeOffset? LastConnectedAt { get; init; }
    public DateTimeOffset? LastDisconnectedAt { get; init; }
    public DateTimeOffset? LastSeenAt { get; init; }
    public string? LastSeenReason { get; init; }
    /// <summary>
    /// List properties default to empty arrays, so unset lists read as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> InvocableCommands { get; init; } = Array.Empty<string>();
    public bool? Desktop { get; init; }
    public DesktopLockState? DesktopAvailability { get; init; }
    public IReadOnlyList<RuntimeTargetIssue> Issues { get; init; } = Array.Empty<RuntimeTargetIssue>();
    public WorkerMetadata? Worker { get; init; }
    /// <summary>
    /// Ordinal, case-sensitive prefix check: "node:abc" gives "abc"; "Node:abc" or any other id
    /// gives null.
    /// </summary>
    public string? NodeId => Id.StartsWith("node:", StringComparison.Ordinal) ? Id[5..] : null;
}
