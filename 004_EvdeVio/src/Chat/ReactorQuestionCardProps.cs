/*
 * Bundles a question prompt with its coordinator, identifiers, connection and collapse state, and
 * navigation callbacks.
 */
using SelvaVia.Shared;

namespace EvdeVio.Chat;

/// <summary>
/// Record equality compares every member, delegates included.
/// </summary>
internal sealed record ReactorQuestionCardProps(
    ChatQuestionCoordinator Coordinator,
    ChatQuestionPrompt Prompt,
    string SessionKey,
    string AgentId,
    bool Connected,
    bool Collapsed,
    Action<bool> OnCollapsed,
    int RequestIndex,
    int RequestCount,
    Action PreviousRequest,
    Action NextRequest);
