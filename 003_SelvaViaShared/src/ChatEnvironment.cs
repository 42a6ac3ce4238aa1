namespace SelvaVia.Shared;

/// <summary>
/// The reason a Gateway chat environment cannot be selected.
/// </summary>
public enum ChatEnvironmentUnavailable : byte
{
    /// <summary>
    /// Zero is the enum default, so an uninitialized reason reads as usable.
    /// </summary>
    None = 0,
    LocalRuntimeUnavailable = 1,
    Offline = 2,
    HostingDisabled = 3,
    CapacityUnknown = 4,
    NoCapacity = 5,
    CommandUnavailable = 6,
    RuntimeUnsupported = 7,
    UpdateRequired = 8,
    UnavailableOnThisComputer = 9,
    Stale = Offline
}

/// <summary>
/// A normalized Gateway-advertised environment the local runtime may select.
/// </summary>
/// <param name="Id">The Gateway-advertised stable <c>chatEnvironments[].id</c>.</param>
/// <param name="Label">The Gateway-advertised display label.</param>
/// <param name="IsLocal">True for the local runtime; false for another entry such as a Cloud environment.</param>
/// <param name="Unavailable">Why the entry cannot be selected; <c>None</c> means it is usable.</param>
/// <param name="Detail">An optional advisory local reason for an unavailable entry.</param>
public sealed record ChatEnvironment(
    string Id,
    string Label,
    bool IsLocal,
    ChatEnvironmentUnavailable Unavailable,
    string? Detail = null)
{
    /// <summary>
    /// Only None counts as selectable; any other value, even a byte with no named member, blocks
    /// selection.
    /// </summary>
    public bool IsSelectable => Unavailable == ChatEnvironmentUnavailable.None;
}
