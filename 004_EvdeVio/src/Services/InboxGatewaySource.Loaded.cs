using EvdeVio.Presentation;

namespace EvdeVio.Services;

internal sealed partial class InboxGatewaySource
{
    /// <summary>
    /// Whether the source an item id comes from has been read on this connection, so that the item's
    /// absence means it is gone. Approvals are known from the start through their events.
    /// </summary>
    private bool IsLoaded(string id) =>
        id.StartsWith(InboxGatewayItems.IdPrefix + "cron", StringComparison.Ordinal) ? _cronList is not null
        : id.StartsWith(InboxGatewayItems.IdPrefix + "modelAuth:", StringComparison.Ordinal) ? _modelAuthStatus is not null
        : true;
}
