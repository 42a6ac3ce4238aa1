/*
 * Hosts the automations UI for one agent inside a cached settings page. Initialize mounts an
 * AutomationsStore plus a Reactor tree for the agent, attaches to app status changes and to the
 * current gateway client's cron events, then refreshes the store. Status changes and cron events
 * both lead back to the store, with cron events marshalled onto the page's dispatcher. A different
 * AgentId on a later Initialize remounts everything, and Unloaded removes every subscription and
 * disposes the store and host, so Initialize must run again after the page is reloaded.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvdeVio.Chat;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Services;
using EvdeVio.Controls;
using EvdeVio.Automations;
using SelvaVia.Shared;
using SelvaVia.Shared.Cron;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Reactor = Microsoft.UI.Reactor;

namespace EvdeVio.Pages;

public sealed partial class CronPage : Page, ISettingsPageContentInset
{
    private AppState? _appState;
    private AutomationsStore? _store;
    private AutomationsRevealChannel? _reveals;
    private ReactorHostControl? _host;
    /// <summary>
    /// The client that currently has OnCronEvent attached; compared by reference so the handler
    /// moves when the app swaps clients.
    /// </summary>
    private IOperatorGatewayClient? _subscribedClient;
    private string? _storeAgentId;
    private const string SearchUnavailableMarker = "[Search] automation-destination-unavailable";

    private static App CurrentApp => (App)Application.Current;
    void ISettingsPageContentInset.ApplyTopInset(double topInset) => _viewport.ApplyTopInset(topInset);

    private readonly AutomationsViewportState _viewport = new();
    public string AgentId { get; set; } = "main";

    public CronPage()
    {
        InitializeComponent();

        // The host element is a direct Border child while this Page stays alive in the
        // settings shell frame cache. Tear down on Unloaded so navigation away releases
        // the retained Reactor UI tree and cron subscriptions.
        Unloaded += (_, _) => Teardown();
    }

    public void Initialize()
    {
        // Blank AgentId falls back to "main"; " ops " becomes "ops".
        var agentId = string.IsNullOrWhiteSpace(AgentId) ? "main" : AgentId.Trim();
        // Remount only on the first call or when the trimmed id differs by ordinal comparison, so
        // returning to the same agent reuses the store.
        if (_store is null || !string.Equals(_storeAgentId, agentId, StringComparison.Ordinal))
        {
            Mount(agentId);
        }

        if (_appState is null)
        {
            _appState = CurrentApp.AppState;
            if (_appState is not null)
            {
                _appState.PropertyChanged += OnAppStateChanged;
            }
        }

        SubscribeClient();
        // _store is non-null here because it either already existed or Mount just created it.
        _store!.Refresh();
    }

    private void Mount(string agentId)
    {
        // The previous store and its reveal channel are disposed before being replaced.
        DisposeStore();
        _storeAgentId = agentId;
        var dispatcher = DispatcherQueue;
        _store = new AutomationsStore(
            agentId,
            () => CurrentApp.GatewayClient,
            action =>
            {
                // Store callbacks run inline on the UI thread; from other threads they are queued
                // to the page's dispatcher captured above.
                if (dispatcher.HasThreadAccess)
                {
                    action();
                    return;
                }

                dispatcher.TryEnqueue(() => action());
            },
            afterSuccessfulMutationAsync: null,
            CurrentApp.AutomationsOverview);
        var host = new AutomationsHost(
            _store,
            new AutomationsText(LocalizationHelper.GetString),
            () => CurrentApp.GatewayClient,
            OpenConnection: () => ((IAppCommands)CurrentApp).Navigate("connection"),
            OpenChat: OpenChat,
            OpenWeb: jobId => ((IAppCommands)CurrentApp).OpenDashboard(CronProtocol.WebPath(jobId)),
            CopyText: text => ClipboardHelper.TryCopyText(text, log: false),
            KnownAgents: () => CurrentApp.AppState?.GetAgentIds() ?? [])
        {
            GatewayDisplayName = ConnectedGatewayDisplayName,
            ActualTheme = () => ActualTheme,
            Viewport = _viewport,
            DraftScope = () => (CurrentApp.ConnectionManager?.CurrentSnapshot.GatewayId
                                ?? CurrentApp.ConnectionManager?.CurrentSnapshot.GatewayUrl
                                ?? "offline") + ":" + agentId
        };
        _reveals = host.Reveals;
        // Any earlier host is disposed before the new one becomes ReactorTarget's child.
        _host?.Dispose();
        _host = new ReactorHostControl();
        _host.Mount(_ => Reactor.Factories.Component<AutomationsRoot, AutomationsRootProps>(new AutomationsRootProps(host)));
        ReactorTarget.Child = _host;
    }

    internal void RevealSearchJob(string jobId)
    {
        // Copied to a local so the async work keeps this channel even if Teardown clears the field
        // meanwhile.
        var reveals = _reveals;
        if (reveals is null)
        {
            return;
        }

        AsyncEventHandlerGuard.Run(async () =>
        {
            var outcome = await reveals.RevealAsync(jobId);
            // Only the two not-found outcomes log the marker; every other outcome is silent.
            if (outcome is AutomationRevealOutcome.NotOnGateway or AutomationRevealOutcome.NotInLocalList)
            {
                Logger.Warn(SearchUnavailableMarker);
            }
        }, new AppLogger(), "RevealSearchJob");
    }

    private void OnAppStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Status changes matter, since they can come with a different gateway client;
        // resubscribe before refreshing.
        if (e.PropertyName != nameof(AppState.Status))
        {
            return;
        }

        SubscribeClient();
        _store?.Refresh();
    }

    private void SubscribeClient()
    {
        var client = CurrentApp.GatewayClient;
        // Same reference, including both null, means the handler is already where it belongs.
        if (ReferenceEquals(client, _subscribedClient))
        {
            return;
        }

        if (_subscribedClient is not null)
        {
            _subscribedClient.CronEventReceived -= OnCronEvent;
        }

        _subscribedClient = client;
        if (client is not null)
        {
            client.CronEventReceived += OnCronEvent;
        }
    }

    private void OnCronEvent(object? sender, JsonElement payload)
    {
        DispatcherQueue? dispatcher = DispatcherQueue;
        // The payload is not read; the event only prompts a store update on the UI thread, and
        // nothing happens if the page has no dispatcher.
        dispatcher?.TryEnqueue(() => _store?.OnGatewayCronEvent(true));
    }

    private static void OpenChat(string sessionKey)
    {
        // Blank session keys do nothing.
        if (string.IsNullOrWhiteSpace(sessionKey))
        {
            return;
        }

        CurrentApp.PendingChatSessionKey = sessionKey;
        ((IAppCommands)CurrentApp).Navigate("chat");
    }

    private static string? ConnectedGatewayDisplayName()
    {
        var snapshot = CurrentApp.ConnectionManager?.CurrentSnapshot;
        if (!string.IsNullOrWhiteSpace(snapshot?.GatewayName))
        {
            return snapshot.GatewayName;
        }

        return Uri.TryCreate(snapshot?.GatewayUrl, UriKind.Absolute, out var uri)
            ? $"{uri.Scheme}://{uri.Authority}"
            : null;
    }

    private void DisposeStore()
    {
        // The reveal channel is disposed even when no store exists.
        _reveals?.Dispose();
        _reveals = null;
        if (_store is null)
        {
            return;
        }

        _store.Dispose();
        _store = null;
    }

    private void Teardown()
    {
        // Every handler Initialize attached is removed so the cached page holds no app or client
        // subscriptions after unloading.
        if (_appState is not null)
        {
            _appState.PropertyChanged -= OnAppStateChanged;
            _appState = null;
        }

        if (_subscribedClient is not null)
        {
            _subscribedClient.CronEventReceived -= OnCronEvent;
            _subscribedClient = null;
        }

        DisposeStore();
        // Clearing the id forces the next Initialize to remount.
        _storeAgentId = null;
        if (_host is not null)
        {
            // The target's child is cleared only if it is still this host.
            if (ReactorTarget.Child == _host)
            {
                ReactorTarget.Child = null;
            }

            _host.Dispose();
            _host = null;
        }
    }
}
