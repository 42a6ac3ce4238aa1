/*
 * Immutable record that bundles a task suggestion panel's inputs: a coordinator, session and agent
 * identifiers, and viewport sizing.
 */
using System;
using SelvaVia.Chat;
using Reactor = Microsoft.UI.Reactor;

namespace EvdeVio.Chat;

/// <summary>
/// If omitted, ReservedHeight is 108 and EnsureComposerVisible is null; as a record, instances
/// compare by value.
/// </summary>
internal sealed record ReactorTaskSuggestionPanelProps(
    ChatTaskSuggestionCoordinator Coordinator,
    string SessionKey,
    string AgentId,
    double ViewportWidth,
    double ViewportHeight,
    double ReservedHeight = 108,
    Action? EnsureComposerVisible = null);
