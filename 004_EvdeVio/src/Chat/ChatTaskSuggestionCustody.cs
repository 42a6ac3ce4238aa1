/*
 * Keeps task cards and hidden ids for one gateway and operator identity, with every access under
 * one lock. The expected order is SelectGateway, then Restore, which adopts the identity, then
 * Retain, which only stores when both match. Changing either one empties the stored state. Clear
 * forgets the gateway, so Restore and Retain do nothing until a gateway is selected again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvdeVio.Chat;

/// <summary>
/// Process-only suggestion custody. Retains unknown task attempts while the visible
/// transcript is disposed or rehydrating, restores them only for the exact gateway and
/// operator, and never survives gateway or account switching.
/// </summary>
internal sealed class ChatTaskSuggestionCustody
{
    private readonly object _gate = new();
    private string? _gatewayId;
    private string? _operatorIdentity;
    private ChatTaskCard[] _receipts = Array.Empty<ChatTaskCard>();
    private string[] _hidden = Array.Empty<string>();

    internal void SelectGateway(string gatewayId)
    {
        lock (_gate)
        {
            // A null id or the current gateway again is ignored, so stored cards survive
            // reselecting the same gateway.
            if (gatewayId is null || gatewayId == _gatewayId) return;
            _gatewayId = gatewayId;
            _operatorIdentity = null;
            _receipts = Array.Empty<ChatTaskCard>();
            _hidden = Array.Empty<string>();
        }
    }

    internal (ChatTaskCard[] Cards, string[] LocallyHidden) Restore(string gatewayId, string identity)
    {
        lock (_gate)
        {
            // A mismatched gateway gets empty results and leaves the selected gateway's state
            // untouched.
            if (_gatewayId != gatewayId)
                return (Array.Empty<ChatTaskCard>(), Array.Empty<string>());
            if (_operatorIdentity != identity)
            {
                _operatorIdentity = identity;
                _receipts = Array.Empty<ChatTaskCard>();
                _hidden = Array.Empty<string>();
            }
            // Copies are returned, so callers cannot change the stored arrays.
            return (_receipts.ToArray(), _hidden.ToArray());
        }
    }

    internal void Retain(
        string gatewayId,
        string identity,
        IEnumerable<ChatTaskCard> cards,
        IEnumerable<string> hidden)
    {
        lock (_gate)
        {
            if (_gatewayId != gatewayId || _operatorIdentity != identity) return;
            // Only cards with an attempt but no started key are kept: the newest 100 by creation
            // time, marked unconfirmed, not busy and not retryable.
            _receipts = cards
                .Where(card => card.Attempt is not null && card.StartedKey is null)
                .OrderByDescending(card => card.Suggestion.CreatedAt)
                .Take(100)
                .Select(card => card with { Busy = false, Unconfirmed = true, CanRetry = false })
                .ToArray();
            // Hidden ids are capped at the first 100 in the given order, without sorting.
            _hidden = hidden.Take(100).ToArray();
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _gatewayId = null;
            _operatorIdentity = null;
            _receipts = Array.Empty<ChatTaskCard>();
            _hidden = Array.Empty<string>();
        }
    }
}
