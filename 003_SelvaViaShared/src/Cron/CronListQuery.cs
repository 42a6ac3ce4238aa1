/*
 * Builds the JSON parameter object for a cron job list request from immutable query settings.
 * Callers set the properties through initializers and then call ToParameters, which trims text
 * fields, bounds the paging values, maps the enums to protocol strings, and adds the three
 * advanced filters only when at least one differs from "all".
 */
using System.Text.Json.Nodes;

namespace SelvaVia.Shared.Cron;

/// <summary>
/// Client arguments for the Gateway-wide cron list request.
/// </summary>
public sealed record CronListQuery
{
    public string AgentId { get; init; }
    public string Query { get; init; } = "";
    public CronEnabledFilter Enabled { get; init; }

    /// <summary>
    /// Advanced server-side filters. "all" is the default, and they are sent
    /// only when at least one of them differs from it.
    /// </summary>
    public string ScheduleKind { get; init; } = "all";

    public string LastRunStatus { get; init; } = "all";
    public string Trigger { get; init; } = "all";
    public CronSortBy SortBy { get; init; }
    public bool Descending { get; init; }
    public int Limit { get; init; } = CronProtocol.DefaultPageSize;
    public int Offset { get; init; }

    public bool HasAdvancedFilters =>
        ScheduleKind != "all" ||
        LastRunStatus != "all" ||
        Trigger != "all";

    public JsonObject ToParameters()
    {
        var parameters = new JsonObject();
        if (!string.IsNullOrWhiteSpace(AgentId))
            parameters["agentId"] = AgentId.Trim();
        // includeDisabled is true only for the All filter, and the same filter is also sent below
        // as the "enabled" string.
        parameters["includeDisabled"] = Enabled == CronEnabledFilter.All;
        parameters["includeDeliveryPreviews"] = false;
        // Limit is held to 1..200, so 0 becomes 1 and 500 becomes 200; a negative Offset becomes
        // 0.
        parameters["limit"] = Math.Clamp(Limit, 1, 200);
        parameters["offset"] = Math.Max(0, Offset);
        if (Query.Trim().Length > 0)
            parameters["query"] = Query.Trim();
        // Any value other than Enabled or Disabled, including the default, maps to "all".
        parameters["enabled"] = Enabled switch
        {
            CronEnabledFilter.Enabled => "enabled",
            CronEnabledFilter.Disabled => "disabled",
            _ => "all"
        };
        // The filters are sent as a group, so changing only Trigger also sends ScheduleKind and
        // LastRunStatus as "all".
        if (HasAdvancedFilters)
        {
            parameters["scheduleKind"] = ScheduleKind;
            parameters["lastRunStatus"] = LastRunStatus;
            parameters["trigger"] = Trigger;
        }
        // A default or unlisted SortBy falls back to "nextRunAtMs".
        parameters["sortBy"] = SortBy switch
        {
            CronSortBy.UpdatedAtMs => "updatedAtMs",
            CronSortBy.Name => "name",
            _ => "nextRunAtMs"
        };
        parameters["sortDir"] = Descending ? "desc" : "asc";
        return parameters;
    }
}
