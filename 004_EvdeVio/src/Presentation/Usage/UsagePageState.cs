/*
 * Holds the state of the usage page: filters, metric, load phase, the report and dashboard, the
 * provider read, the open detail and export status. All properties are init-only, so every change
 * makes a new instance. Computed properties join connection availability with what has been
 * loaded.
 */
using SelvaVia.Shared.Usage;

namespace EvdeVio.Presentation.Usage;

internal sealed record UsageDetailState(
    string Key,
    string? AgentId,
    UsageRead<SessionUsageRow> Row);

internal sealed record UsagePageState
{
    public required UsageFilters Filters { get; init; }

    public UsageMetric Metric { get; init; } = UsageMetric.Cost;

    public string? FocusProvider { get; init; }

    public int FocusProviderRequest { get; init; }

    public UsageAvailability Availability { get; init; } = UsageAvailability.Disconnected;

    public UsageLoadPhase Phase { get; init; }

    public string? Error { get; init; }

    public SessionsUsageReport? Report { get; init; }

    public UsageDashboard? Dashboard { get; init; }

    public bool? SupportsOverview { get; init; }

    public DateTimeOffset? LoadedAt { get; init; }

    /// <summary>
    /// True when connected and either overview support was reported absent or the report came back
    /// without an overview. An unknown SupportsOverview alone does not count.
    /// </summary>
    public bool BasicGateway
        => Availability == UsageAvailability.Connected && (SupportsOverview == false || Report is { Overview: null });

    public bool ServerFiltersUnavailable
        => BasicGateway || Availability == UsageAvailability.Unsupported;

    public bool AutoRefreshing { get; init; }

    public bool AutoRefreshPaused { get; init; }

    public UsageRead<ProviderUsageSummary> Providers { get; init; } = UsageRead<ProviderUsageSummary>.Idle;

    public long ProviderFreshnessRevision { get; init; }

    public UsageDetailState? Detail { get; init; }

    /// <summary>
    /// A failed load shows an error only while connected.
    /// </summary>
    public bool ShowLoadError
        => Phase == UsageLoadPhase.Failed && Availability == UsageAvailability.Connected;

    public bool Exporting { get; init; }

    public bool ExportInteraction { get; init; }

    public UsageExportCoverage? ExportCoverage { get; init; }

    public UsageExportBlock? ExportBlock { get; init; }

    public UsageExportNotice? ExportNotice { get; init; }
}
