namespace SelvaVia.Shared.Systems;

internal static class SystemsFreshness
{
    /// <summary>
    /// A row's measurements are only last known while disconnected, when the source that feeds
    /// them failed, when the row is offline, or once they are older than
    /// <see cref="InstanceMerger.StaleAfter"/>.
    /// </summary>
    public static bool IsLastKnown(SystemRow row, bool connected, bool sourceFailed, DateTimeOffset now) =>
        !connected
        || sourceFailed
        || !row.IsOnline
        || (row.MeasuredAt is { } measuredAt && now - measuredAt > InstanceMerger.StaleAfter);
}
