using SelvaVia.Chat;
using SelvaVia.Shared;

namespace EvdeVio.Services;

/// <summary>Puts an operator's question about an inbox item into the gateway's main chat session.</summary>
internal static class InboxChatPrompt
{
    private const int RequestTimeoutMs = 15_000;

    /// <summary>
    /// False, with no session, when no gateway is connected. The question goes through the chat
    /// provider when one is given, else straight to the gateway; the send runs on after the return.
    /// </summary>
    public static bool TrySend(IChatDataProvider? provider, IOperatorGatewayClient? client, string question, out string? sessionKey)
    {
        sessionKey = client is { IsConnectedToGateway: true } ? client.MainSessionKey : null;
        if (sessionKey is not { } key) return false;
        AsyncEventHandlerGuard.Run(() => provider is not null
                ? provider.SendMessageAsync(key, question)
                : client!.SendWizardRequestAsync("chat.send", new Dictionary<string, object?> { ["sessionKey"] = key, ["message"] = question }, RequestTimeoutMs),
            new AppLogger(), nameof(InboxChatPrompt));
        return true;
    }
}
