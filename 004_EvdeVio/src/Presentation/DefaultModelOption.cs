namespace EvdeVio.Presentation;

/// <summary>
/// One selectable default-model candidate.
/// </summary>
internal sealed record DefaultModelOption(
    string Id,
    string DisplayName,
    string? Provider,
    bool IsLocalAi,
    bool RequiresAuth = false);
