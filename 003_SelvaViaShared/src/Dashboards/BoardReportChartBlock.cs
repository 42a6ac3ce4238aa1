using System.Collections.Immutable;

namespace SelvaVia.Shared.Dashboards;

/// <summary>A labelled value point of a chart.</summary>
public sealed record BoardReportPoint(string Label, double Value);

/// <summary>A bar or line chart over label-value points.</summary>
public sealed record BoardReportChartBlock(
    string? Title,
    bool Line,
    ImmutableArray<BoardReportPoint> Points) : BoardReportBlock;
