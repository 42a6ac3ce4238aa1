using System.Collections.Immutable;

namespace SelvaVia.Shared.Dashboards;

/// <summary>A link with a label and an optional detail.</summary>
public sealed record BoardReportLink(string Label, Uri Url, string? Detail);

/// <summary>A group of links.</summary>
public sealed record BoardReportLinksBlock(string? Title, ImmutableArray<BoardReportLink> Items) : BoardReportBlock;
