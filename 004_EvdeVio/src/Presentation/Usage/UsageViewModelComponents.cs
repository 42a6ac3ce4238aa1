/*
 * Immutable display records for usage: per-session rows, a page of those rows, and contributor
 * entries, with Known and Incomplete flags that default to a fully known value.
 */
namespace EvdeVio.Presentation.Usage;

internal sealed record UsageSessionRowView(
    string Key,
    string Title,
    string AgentId,
    string Provider,
    string Model,
    int Errors,
    long Tokens,
    double Cost,
    bool LowerBound,
    bool Computing,
    bool Selected,
    DateTimeOffset? LastActivity,
    bool TokensKnown = true,
    bool CostKnown = true,
    bool CostIncomplete = false);

internal sealed record UsageSessionsView(
    IReadOnlyList<UsageSessionRowView> Rows,
    int Total,
    int Offset,
    int Limit,
    bool ServerPaged,
    bool MayHaveMore = false,
    bool CountKnown = true)
{
    /// <summary>
    /// True only for lists that are not server-paged and hold fewer rows than Total, e.g. Total 120
    /// with 50 rows gives true.
    /// </summary>
    public bool Truncated => !ServerPaged && Total > Rows.Count;
}

internal sealed record UsageContributor(
    string Label,
    string Provider,
    long Tokens,
    double Cost,
    bool Unpriced,
    bool LowerBound,
    bool TokensKnown = true,
    bool CostKnown = true,
    bool CostIncomplete = false);
