/*
 * Builds the JSON parameters for a cron run history request. Scope is "job" when JobId has
 * non-whitespace text and "all" otherwise, and AgentId is used only in the "all" scope. Optional
 * fields are added only when set, and paging is bounded the same way as in the list query.
 */
using System.Text.Json.Nodes;

namespace SelvaVia.Shared.Cron;

/// <summary>
/// Client request for the cron run history, either for one job or for all jobs.
/// </summary>
public sealed record CronRunsQuery
{
    public string JobId { get; init; }
    public string AgentId { get; init; }
    public string RunId { get; init; }
    public IReadOnlyList<string> Statuses { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DeliveryStatuses { get; init; } = Array.Empty<string>();
    public string Query { get; init; } = "";
    public bool OldestFirst { get; init; }
    public int Limit { get; init; } = CronProtocol.DefaultPageSize;
    public int Offset { get; init; }

    public bool IsJobScope => !string.IsNullOrWhiteSpace(JobId);

    public bool HasFilters =>
        Statuses.Count > 0 || DeliveryStatuses.Count > 0 || Query.Trim().Length > 0;

    /// <summary>
    /// Produce protocol parameters; optional fields are left out when unset.
    /// </summary>
    public JsonObject ToParameters()
    {
        var parameters = new JsonObject
        {
            ["scope"] = IsJobScope ? "job" : "all"
        };
        // JobId is sent as given, while AgentId is trimmed before it is sent.
        if (IsJobScope)
            parameters["id"] = JobId;
        else if (!string.IsNullOrWhiteSpace(AgentId))
            parameters["agentId"] = AgentId.Trim();
        if (!string.IsNullOrWhiteSpace(RunId))
            parameters["runId"] = RunId;
        // For example, a Limit of 0 is sent as 1, and an Offset of -5 is sent as 0.
        parameters["limit"] = Math.Clamp(Limit, 1, 200);
        parameters["offset"] = Math.Max(0, Offset);
        // An empty list leaves the key out instead of sending an empty array.
        if (Statuses.Count > 0)
            parameters["statuses"] = new JsonArray(Statuses.Select(s => (JsonNode?)s).ToArray());
        if (DeliveryStatuses.Count > 0)
            parameters["deliveryStatuses"] = new JsonArray(DeliveryStatuses.Select(s => (JsonNode?)s).ToArray());
        if (Query.Trim().Length > 0)
            parameters["query"] = Query.Trim();
        // Runs come newest first ("desc") unless OldestFirst is set.
        parameters["sortDir"] = OldestFirst ? "asc" : "desc";
        return parameters;
    }
}
