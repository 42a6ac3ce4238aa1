using EvdeVio.Chat;

namespace EvdeVio.Chat;

/// <summary>
/// Props shape carrying the current <see cref="ChatRunProgressPresentation"/>.
/// </summary>
/// <param name="Progress">
/// Current aggregated run-progress view-model.
/// </param>
/// <param name="SessionKey">
/// Optional session context.
/// </param>
internal sealed record ReactorRunProgressProps(
    ChatRunProgressPresentation Progress,
    string? SessionKey = null);
