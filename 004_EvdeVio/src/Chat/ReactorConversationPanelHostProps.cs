/*
 * Bundles the conversation element and panel state with optional visibility callback, timeline
 * context, subagent, dashboard, file, workspace-file loader and launcher content into one
 * immutable props record.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using EvdeVio.Dashboards;

namespace EvdeVio.Chat;

/// <summary>
/// Only Conversation and State must be supplied; the other seven members default to null, and
/// record equality compares all nine members.
/// </summary>
internal sealed record ReactorConversationPanelHostProps(
    Element Conversation,
    ChatConversationPanelState State,
    Action<bool>? ConversationVisibilityChanged = null,
    ChatTimelinePresentationContext? Timeline = null,
    Element? Subagents = null,
    DashboardsPageState? Dashboards = null,
    Element? Files = null,
    Func<ChatWorkspaceFileRequest, CancellationToken, Task<ChatWorkspaceFileResult>>? LoadWorkspaceFile = null,
    Element? Launcher = null);
