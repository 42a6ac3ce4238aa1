using System.Collections.Immutable;

namespace SelvaVia.Shared.Dashboards;

/// <summary>
/// Ordered static blocks making up a report.
/// </summary>
public sealed record BoardReport(ImmutableArray<BoardReportBlock> Blocks);
