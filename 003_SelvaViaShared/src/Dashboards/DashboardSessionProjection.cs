/*
 * Shapes session data for a dashboard: each row wraps a SessionInfo, passing through its Key and
 * AgentId and adding status, preview, actor and archive fields, while a page record groups rows
 * with paging details.
 */
using System.Collections.Immutable;

namespace SelvaVia.Shared.Dashboards;

public sealed record DashboardSessionRow
{
    public required SessionInfo Session { get; init; }
    public string Key => Session.Key;
    public string AgentId => Session.AgentId;
    public string Status { get; init; }
    public long? UpdatedAtMs { get; init; }
    public string? LastMessagePreview { get; init; }
    public DashboardActor CreatedActor { get; init; }
    public DashboardActor OwnerActor { get; init; }
    public bool Archived { get; init; }
    /// <summary>
    /// Live only when Status is exactly "running" under an ordinal, case-sensitive match, so a null
    /// or differently cased status counts as not live.
    /// </summary>
    public bool IsLive => string.Equals(Status, "running", StringComparison.Ordinal);
}

/// <summary>One page of dashboard sessions.</summary>
public sealed record DashboardSessionPage(
    ImmutableArray<DashboardSessionRow> Rows,
    bool HasMore,
    int? NextOffset,
    int Count);
