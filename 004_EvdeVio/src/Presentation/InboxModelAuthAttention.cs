/*
 * Immutable record of a provider's authentication status, repair and scope, compared by value.
 */
namespace EvdeVio.Presentation;

internal sealed record InboxModelAuthAttention(
    string Provider,
    string DisplayName,
    string Status,
    InboxModelAuthRepair Repair,
    string Scope);
