/*
 * Hosts the dashboards Reactor UI in a cached settings page around one DashboardsPageState holding
 * navigation, agents, connection, theme and copy-notice state. Initialize creates that state once
 * per load, wires app navigation and clipboard callbacks into it, applies the hub's agents and
 * route tag, binds the gateway connection, and mounts the Reactor host only on its first call.
 * AppState changes are re-posted to the dispatcher to rebind the connection or refresh agents, and
 * each state change asks the hub to refresh page navigation. Unloaded drops subscriptions, the
 * host and the state, so the next Initialize starts from fresh state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.Dashboards;
using EvdeVio.Chat;
using EvdeVio.Controls;
using EvdeVio.Dashboards;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Reactor = Microsoft.UI.Reactor;

namespace EvdeVio.Pages;

public sealed partial class DashboardsPage : Page, ISettingsPageContentInset
{
    /// <summary>
    /// How long a copy result stays shown before it is reset.
    /// </summary>
    private static readonly TimeSpan s_copyNoticeDuration = TimeSpan.FromSeconds(4);

    private DashboardsPageState? _state;
    private ReactorHostControl? _host;
    private AppState? _appState;
    private SettingsShellView? _hub;
    private IDisposable? _copyNotice;
    /// <summary>
    /// Kept so an inset applied before Initialize still reaches the state once it exists.
    /// </summary>
    private double _topInset;
    void ISettingsPageContentInset.ApplyTopInset(double topInset)
    {
        _topInset = topInset;
        _state?.SetTopInset(topInset);
    }

    private static App CurrentApp => (App)Application.Current;
    public DashboardsPage()
    {
        InitializeComponent();
        Unloaded += (_, _) => Detach();
        ActualThemeChanged += (_, _) => _state?.SetTheme(ActualTheme == ElementTheme.Dark);
    }

    internal void Initialize(SettingsShellView hub, string tag)
    {
        // ??= keeps one state object across repeated Initialize calls within a load.
        _state ??= new DashboardsPageState
        {
            Post = DispatcherQueue.AsPost(),
            Schedule = Schedule,
            OpenChat = sessionKey =>
            {
                CurrentApp.PendingChatSessionKey = sessionKey;
                // The same key is stored as both pending chat session and pending dashboard
                // session before navigating to chat.
                CurrentApp.PendingChatDashboardSessionKey = sessionKey;
                ((IAppCommands)CurrentApp).Navigate("chat");
            },
            OpenConnection = () => ((IAppCommands)CurrentApp).Navigate("connection"),
            OpenAgentChat = _ => ((IAppCommands)CurrentApp).Navigate("chat"),
            OpenWebDashboards = () => ((IAppCommands)CurrentApp).OpenDashboard("dashboards"),
            CopySessionKey = CopySessionKey,
        };
        _state.SetTopInset(_topInset);
        _hub = hub;
        _state.SetTheme(ActualTheme == ElementTheme.Dark);
        UpdateAgentNames();
        // Removing first leaves exactly one handler however often Initialize runs.
        _state.Changed -= OnPageStateChanged;
        _state.Changed += OnPageStateChanged;
        _state.ApplyNavigation(hub.GetAgentIds(), hub.CurrentAgentId,
            DashboardsRoute.TryParseSession(tag));

        if (_appState is null)
        {
            _appState = CurrentApp.AppState;
            if (_appState is not null) _appState.PropertyChanged += OnAppStateChanged;
        }
        BindConnection();

        // The host is mounted once per load; later calls only update state above.
        if (_host is not null) return;

        // Captured so the resize handler keeps feeding the state the host was mounted with, even
        // after Detach nulls _state.
        var state = _state;
        _host = new ReactorHostControl { };
        AutomationProperties.SetAutomationId(_host, "DashboardsContentHost");
        AutomationProperties.SetName(_host, LocalizationHelper.GetString("Dashboards_Title"));
        _host.SizeChanged += (_, args) => state.SetViewportWidth(args.NewSize.Width);
        _host.Mount(_ => Reactor.Factories.Component<ReactorDashboardsRoot, DashboardsRootProps>(
            new DashboardsRootProps(state)));
        ReactorTarget.Child = _host;
    }

    internal bool HasOpenBoard => _state?.OpenTarget is not null;

    internal bool TryReturnToGallery()
    {
        if (!HasOpenBoard) return false;
        // Clearing all four open arguments closes the board and returns to the gallery.
        _state!.Open(null, null, null, null);
        return true;
    }

    private void OnPageStateChanged() => _hub?.RefreshPageNavigation();

    private void CopySessionKey(string key)
    {
        var ok = EvdeVio.Helpers.ClipboardHelper.TryCopyText(key, log: false);
        _state?.ReportCopyResult(ok);
        // Any pending reset is cancelled so each copy shows its result for the full four seconds
        // before it is reset to null.
        _copyNotice?.Dispose();
        _copyNotice = Schedule(s_copyNoticeDuration,
            () => _state?.ReportCopyResult(null));
    }

    // App.AppState.PropertyChanged may fire off the UI thread.
    // Reactor + the connection/page mutations below are UI-thread only.
    private void OnAppStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppState.Status))
        {
            DispatcherQueue.TryEnqueue(BindConnection);
        }
        else if (e.PropertyName == nameof(AppState.AgentsList))
        {
            DispatcherQueue.TryEnqueue(RefreshAgents);
        }
    }

    private void RefreshAgents()
    {
        // Both are cleared by Detach, so a queued refresh arriving after unload does nothing.
        if (_state is null || _hub is null) return;
        UpdateAgentNames();
        _state.SetAgents(_hub.GetAgentIds(), _state.AgentId);
    }

    private void UpdateAgentNames()
    {
        if (_state is null) return;
        // Expects data shaped like {"agents":[{"id":..,"name":..}]}; any other shape leaves the
        // current names untouched.
        if (_hub?.LastAgentsData is not { } data
            || !data.TryGetProperty("agents", out var agents)
            || agents.ValueKind != JsonValueKind.Array) return;

        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var agent in agents.EnumerateArray())
        {
            // Entries without an id, with a null id, or with a missing or empty name are skipped,
            // e.g. {"id":"a","name":""} adds nothing.
            if (!agent.TryGetProperty("id", out var idElement)) continue;
            var id = idElement.GetString();
            if (id is null) continue;
            if (agent.TryGetProperty("name", out var nameElement) && nameElement.GetString() is { Length: > 0 } name)
                names[id] = name;
        }
        _state.AgentNames = names;
    }

    private void BindConnection()
    {
        if (_state is null) return;
        var client = CurrentApp.GatewayClient as IBoardGatewayClient;
        // Connected only when the client is an IBoardGatewayClient reporting a gateway connection
        // and app status is Connected; a null client is passed with false.
        _state.SetConnection(client, client is { IsConnectedToGateway: true }
            && _appState?.Status == ConnectionStatus.Connected);
    }

    /// <summary>
    /// The returned handle is what CopySessionKey and Detach dispose to revoke a pending notice.
    /// </summary>
    private IDisposable Schedule(TimeSpan delay, Action action) =>
        DispatcherQueue.Schedule(delay, action);

    private void Detach()
    {
        // The cached Page keeps the Reactor tree alive, so revoke pending notices
        // and subscriptions and release the host explicitly.
        _copyNotice?.Dispose();
        _copyNotice = null;

        if (_state is not null)
        {
            _state.Changed -= OnPageStateChanged;
        }

        if (_appState is not null)
        {
            _appState.PropertyChanged -= OnAppStateChanged;
        }

        _appState = null;

        if (_host is not null)
        {
            // The target's child is cleared only if it is still this host.
            if (ReactorTarget.Child == _host) ReactorTarget.Child = null;
            _host.Dispose();
            _host = null;
        }

        // Nulling state and hub makes the next Initialize build new state and re-read the hub.
        _state = null;
        _hub = null;
    }
}
