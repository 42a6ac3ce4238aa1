/*
 * Immutable records pairing a list of question prompts with connection status and an optional
 * error.
 */
namespace EvdeVio.Chat;

using SelvaVia.Shared;

internal sealed record ChatQuestionSnapshot(
    IReadOnlyList<ChatQuestionPrompt> Prompts,
    bool Connected,
    string? Error);

/// <summary>
/// The defaults describe a fresh prompt: no error, revision zero, and every flag false.
/// </summary>
internal sealed record ChatQuestionPrompt(
    GatewayQuestionRequest Request,
    bool Submitting = false,
    string? Error = null,
    bool NeedsRefresh = false,
    long Revision = 0,
    bool AwaitingResolution = false,
    bool LocallyExpired = false);
