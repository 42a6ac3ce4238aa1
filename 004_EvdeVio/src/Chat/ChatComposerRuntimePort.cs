using SelvaVia.Chat;
using SelvaVia.Shared;

namespace EvdeVio.Chat;

/// <summary>The composer's way to the chat provider.</summary>
internal interface IChatComposerRuntimePort
{
    Task SendAsync(string threadId, string message, CancellationToken cancellationToken);
    Task StopAsync(string threadId);
    Task SetModelAsync(string threadId, string? model);
    Task SetThinkingLevelAsync(string threadId, string? thinkingLevel);

    /// <summary>Applies a draft's chosen options to its session once the session exists.</summary>
    Task PatchDraftOptionsConfirmedAsync(string sessionKey, SessionPatch patch, CancellationToken cancellationToken);
}

internal sealed class ChatComposerRuntimePort(IChatDataProvider provider) : IChatComposerRuntimePort
{
    public Task SendAsync(string threadId, string message, CancellationToken cancellationToken)
        => provider.SendMessageAsync(threadId, message, cancellationToken);

    public Task StopAsync(string threadId) => provider.StopResponseAsync(threadId);

    public Task SetModelAsync(string threadId, string? model) => provider.SetModelAsync(threadId, model);

    public Task SetThinkingLevelAsync(string threadId, string? thinkingLevel) => provider.SetThinkingLevelAsync(threadId, thinkingLevel);

    public async Task PatchDraftOptionsConfirmedAsync(string sessionKey, SessionPatch patch, CancellationToken cancellationToken)
    {
        // A cleared field is sent as null, which the provider turns into clearing the session's own value.
        if (patch.Model.IsSpecified)
            await provider.SetModelAsync(sessionKey, patch.Model.Value, cancellationToken).ConfigureAwait(false);
        if (patch.ThinkingLevel.IsSpecified)
            await provider.SetThinkingLevelAsync(sessionKey, patch.ThinkingLevel.Value, cancellationToken).ConfigureAwait(false);
    }
}
