/*
 * Tracks which workspace agent is selected for a gateway and derives readiness flags from roster
 * data. Refresh recomputes AgentId, HasCurrentRoster, HasSessionAccess and IsReady through
 * WorkspaceProjection. Select stores a chosen agent and clears IsReady until the next Refresh.
 */
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using SelvaVia.Shared;
using Reactor = Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Wrappers;
using static EvdeVio.FunctionalUI.Controls.SelvaViaControls;

namespace EvdeVio.Presentation;

internal sealed class WorkspaceAgentSelection
{
    private string? _gatewayId;
    /// <summary>
    /// Starts true, so data that arrives before the first roster update is treated as absent.
    /// </summary>
    private bool _awaitingGatewayRoster = true;

    public string? AgentId { get; private set; }
    public bool HasCurrentRoster { get; private set; }
    public bool HasSessionAccess { get; private set; }
    public bool IsReady { get; private set; }

    /// <summary>
    /// Without a current roster, the menu can still open when the connection is Error or
    /// Disconnected.
    /// </summary>
    public bool CanOpenAssistantMenu(ConnectionStatus status) =>
        HasCurrentRoster || status is ConnectionStatus.Error or ConnectionStatus.Disconnected;

    public void Select(string? agentId)
    {
        AgentId = agentId;
        IsReady = false;
    }

    public void Refresh(
        string? gatewayId,
        JsonElement? data,
        IReadOnlyList<WorkspaceAgent> agents,
        bool rosterUpdated = false,
        bool rosterUnsupported = false)
    {
        // A null gatewayId keeps the previous gateway. A switch from one known gateway to another
        // drops the selection and waits for a fresh roster.
        if (_gatewayId is not null && gatewayId is not null && _gatewayId != gatewayId)
        {
            AgentId = null;
            _awaitingGatewayRoster = true;
        }

        if (gatewayId is not null)
        {
            _gatewayId = gatewayId;
        }

        if (rosterUpdated && (WorkspaceProjection.HasAgentRoster(data) || rosterUnsupported))
        {
            _awaitingGatewayRoster = false;
        }

        var effectiveData = _awaitingGatewayRoster ? null : data;
        // An unsupported roster counts only once the wait has ended. It then forces AgentId to
        // null, but still sets HasSessionAccess and IsReady to true.
        var effectiveRosterUnsupported = !_awaitingGatewayRoster && rosterUnsupported;
        AgentId = effectiveRosterUnsupported
            ? null
            : WorkspaceProjection.SelectedAgentId(effectiveData, agents, AgentId);
        HasCurrentRoster = !_awaitingGatewayRoster &&
                           !effectiveRosterUnsupported &&
                           WorkspaceProjection.HasAgentRoster(effectiveData);
        HasSessionAccess = HasCurrentRoster || effectiveRosterUnsupported;
        IsReady = effectiveRosterUnsupported ||
                  HasCurrentRoster &&
                  WorkspaceProjection.IsAgentSelectionReady(effectiveData, agents, AgentId);
    }
}
