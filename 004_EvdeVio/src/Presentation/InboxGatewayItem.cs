/*
 * Immutable inbox entry: positional fields always hold id, kind, label and arrival time, while the
 * optional properties below start null.
 */
namespace EvdeVio.Presentation;

using SelvaVia.Shared;

internal sealed record InboxGatewayItem(string Id, InboxGatewayItemKind Kind, string Label, DateTimeOffset ArrivedAt)
{
    /// <summary>
    /// Set only through an object initializer or a with-expression.
    /// </summary>
    public GatewayPendingApproval? Approval { get; init; }
    public InboxModelAuthAttention? ModelAuth { get; init; }
    public string? Detail { get; init; }
    public DateTimeOffset? DueAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}
