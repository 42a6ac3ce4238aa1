/*
 * Immutable props that pair a provider review with the viewport width.
 */
namespace EvdeVio.Chat;

using SelvaVia.Shared;

internal sealed record ReactorChatProviderReviewProps(
    SessionProviderReviewInfo Review,
    double ViewportWidth);
