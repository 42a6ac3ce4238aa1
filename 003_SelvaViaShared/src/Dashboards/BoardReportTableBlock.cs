using System.Collections.Immutable;

namespace SelvaVia.Shared.Dashboards;

/// <summary>A static table with optional title, column headers and text rows.</summary>
public sealed record BoardReportTableBlock(
    string? Title,
    ImmutableArray<string> Columns,
    ImmutableArray<ImmutableArray<string>> Rows) : BoardReportBlock;
