namespace SelvaVia.Shared.Usage;

/// <summary>
/// How far reported usage can be trusted. Exact, LowerBound and Invalid are the later names of
/// Available, Unavailable and Unknown.
/// </summary>
public enum UsageReportState
{
    Unknown,
    Available,
    Unavailable,
    Exact = Available,
    LowerBound = Unavailable,
    Invalid = Unknown
}

public enum UsageScope
{
    Instance,
    Family,
    User = Instance
}

/// <summary>
/// The lowercased member name is the wire value of the sort.
/// </summary>
public enum UsageSort
{
    Tokens,
    Cost,
    RecentlyActive,
    Messages,
    Errors
}

public enum UsageTimeZoneMode
{
    Local,
    Utc
}
