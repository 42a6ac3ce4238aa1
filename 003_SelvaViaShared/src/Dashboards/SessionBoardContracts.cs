using System.Collections.Immutable;

namespace SelvaVia.Shared.Dashboards;

/// <summary>User action on a dashboard session board.</summary>
public sealed record BoardCommandEvent(
    string SessionKey,
    string Kind,
    string? TabId = null,
    string? Dock = null);

/// <summary>Board revision changed.</summary>
public sealed record BoardChangedEvent(string SessionKey, int Revision, string? Widget = null);

/// <summary>A contributed dynamic widget target.</summary>
public sealed record PluginWidgetKind(string PluginId, string Kind, string? Label);

/// <summary>Typed widget payload of a board report.</summary>
public abstract record BoardReportBlock;

/// <summary>
/// One concrete BoardReportBlock kind.
/// </summary>
public sealed record BoardReportTextBlock(string Title, string Text) : BoardReportBlock;
/// <summary>
/// Not a BoardReportBlock subtype. Value is text, so any number formatting happens before it is
/// set; Detail may be omitted.
/// </summary>
public sealed record BoardReportMetric(string Label, string Value, string? Detail = null);
