using SelvaVia.Chat;
using Reactor = Microsoft.UI.Reactor;

namespace EvdeVio.Chat;

/// <summary>
/// Reactor view props for the chat composer.
/// </summary>
internal sealed record ReactorChatComposerViewProps(
    ChatComposerSession Session,
    ChatComposerInputs Inputs,
    ChatDataSnapshot InputSnapshot,
    Action OnSendRequested,
    bool Compact = false,
    IChatThroughputSource? Throughput = null,
    bool Minimal = false,
    string? PlaceholderOverride = null);
