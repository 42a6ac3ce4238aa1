using System.Collections.Immutable;

namespace SelvaVia.Shared.Dashboards;

/// <summary>A metric group.</summary>
public sealed record BoardReportMetricsBlock(ImmutableArray<BoardReportMetric> Items) : BoardReportBlock;
