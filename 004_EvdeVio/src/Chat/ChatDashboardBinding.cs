/*
 * Keeps the Dashboard view's state in step with the app's gateway connection and tracks one
 * pending session to open. Attach subscribes to app-state changes, and each Status change posts
 * BindConnection to the UI queue, which hands the view the board client and a combined connected
 * flag. Watch follows board-change events for one session. On each matching event it fetches the
 * board and reveals the dashboard panel once the board has tabs or widgets. Fetches never overlap:
 * a change seen mid-fetch is marked stale and rerun when the fetch finishes.
 */
using System;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared;
using SelvaVia.Shared.Dashboards;
using EvdeVio.Dashboards;
using EvdeVio.Helpers;
using EvdeVio.Services;
using Reactor = Microsoft.UI.Reactor;

namespace EvdeVio.Chat;

/// <summary>Holds the Dashboard view's state and keeps it bound to the
/// tray's gateway connection.</summary>
internal sealed class ChatDashboardBinding
{
    private App? _app;
    private AppState? _appState;

    /// <summary>Created on the UI thread, whose queue runs its posts and timers.</summary>
    internal DashboardsPageState View { get; } = new()
    {
        Post = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().AsPost(),
        Schedule = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().Schedule,
    };

    internal string? PendingOpen { get; private set; }

    internal event Action? PendingOpenChanged;

    internal void RequestOpen(string sessionKey)
    {
        PendingOpen = sessionKey;
        PendingOpenChanged?.Invoke();
    }

    internal bool TryTakePendingOpen(string sessionKey)
    {
        // Only an exact match succeeds, and clearing it means each request is taken at most once.
        if (sessionKey == null || PendingOpen != sessionKey)
            return false;

        PendingOpen = null;
        return true;
    }

    internal void CancelPendingOpenExcept(string sessionKey)
    {
        // A request for the given key survives, and any other key is dropped.
        if (PendingOpen != null && PendingOpen != sessionKey)
            PendingOpen = null;
    }

    internal void CancelPendingOpen()
    {
        PendingOpen = null;
    }

    /// <summary>Watches one session's board and reveals the dashboard panel
    /// once the board has content. The returned action stops watching.</summary>
    internal Action Watch(ChatConversationPanelState panels, BoardSessionTarget target)
    {
        var client = View.Client;
        // Without a client, a live connection or read permission, nothing is watched and the
        // returned stop action is a no-op.
        if (client is null || !View.Connected || !BoardAccessPolicy.CanRead(client))
            return () => { };

        // These flags are shared by the closures below: current turns false on stop, probing marks
        // a fetch in flight, and stale records a change seen during it.
        var current = true;
        var probing = false;
        var stale = false;

        async System.Threading.Tasks.Task Probe()
        {
            var hasContent = false;
            try
            {
                var board = await client
                    .GetBoardAsync(target, 15000)
                    .ConfigureAwait(false);
                hasContent = HasContent(board);
            }
            catch (Exception exception)
            {
                // A failed or timed-out fetch leaves hasContent false, so the panel stays hidden.
                Logger.Debug("[ChatDashboard] board probe failed: " + exception.GetType().Name);
            }

            View.Post(() =>
            {
                // Clearing the flag before deciding lets the Reconcile below start a fresh fetch.
                probing = false;
                if (current && hasContent)
                {
                    // Once the panel is revealed, a stale change is not rerun.
                    panels.RevealDashboard(target);
                }
                else if (stale)
                {
                    Reconcile();
                }
            });
        }

        void Reconcile()
        {
            if (!current || !panels.CanRevealDashboard(target.SessionKey))
                return;

            // A change during a fetch is remembered instead of starting a second overlapping
            // probe.
            if (probing)
            {
                stale = true;
                return;
            }

            probing = true;
            stale = false;
            _ = Probe();
        }

        void OnBoardChanged(object? sender, BoardChangedEvent eventData)
        {
            // Events for other sessions are ignored.
            if (string.Equals(eventData.SessionKey, target.SessionKey, StringComparison.Ordinal))
                View.Post(Reconcile);
        }

        client.BoardChanged += OnBoardChanged;
        Reconcile();
        return () =>
        {
            current = false;
            client.BoardChanged -= OnBoardChanged;
        };
    }

    internal static bool HasContent(BoardSnapshot board)
    {
        // IsDefaultOrEmpty treats an uninitialised array as empty instead of throwing.
        return !board.Tabs.IsDefaultOrEmpty || !board.Widgets.IsDefaultOrEmpty;
    }

    internal void Attach(App app)
    {
        // Attaching the same app again only rebinds, without subscribing twice.
        if (_app != app)
        {
            Detach();
            _app = app;
            _appState = app.AppState;
            if (_appState is not null)
            {
                _appState.PropertyChanged += OnAppStateChanged;
            }
        }

        BindConnection();
    }

    internal void Detach()
    {
        if (_appState is not null)
        {
            _appState.PropertyChanged -= OnAppStateChanged;
        }

        _appState = null;
        _app = null;
    }

    private void OnAppStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Status changes affect the binding.
        if (e.PropertyName == "Status")
        {
            View.Post(BindConnection);
        }
    }

    private void BindConnection()
    {
        if (_app is not { } app)
        {
            return;
        }

        // A gateway client that is not an IBoardGatewayClient yields null.
        var boardClient = app.GatewayClient as IBoardGatewayClient;
        View.SetConnection(
            boardClient,
            boardClient is { IsConnectedToGateway: true } &&
                _appState is { Status: ConnectionStatus.Connected });
    }
}
