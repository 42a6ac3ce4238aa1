using SelvaVia.Chat;

namespace EvdeVio.Chat;

/// <summary>
/// A model catalog associated with the session key that requested it. The
/// session value object compares this key before exposing a snapshot, so an
/// action recreated on a later model-polling tick cannot project stale choices.
/// </summary>
internal sealed record ChatSessionModelCatalog(
    string SessionKey,
    ChatModelCatalogStatus Status,
    IReadOnlyList<ChatModelChoice> Choices);
