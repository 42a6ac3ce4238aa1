using System.Windows.Input;
using Reactor = Microsoft.UI.Reactor;
using SelvaVia.Shared;
using static EvdeVio.FunctionalUI.Controls.SelvaViaControls;

namespace EvdeVio.Presentation;

// ---- Workspace view models -----------------------------------------------------------

internal sealed record WorkspaceSession(
    string Key,
    string Title,
    string AgentId,
    bool IsPinned = false,
    bool IsUnread = false,
    bool IsArchived = false,
    bool IsWorking = false,
    bool IsAwaitingAnswer = false,
    bool IsQueued = false,
    bool HasRunError = false,
    string? Icon = null);
