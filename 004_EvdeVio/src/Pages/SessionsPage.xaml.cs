/*
 * Hosts the sessions hub inside a WinUI page by lazily creating one SessionsHubController and one
 * Reactor host, which renders SessionsHubRoot with that controller and a shared presentation
 * state. The page then acts as the controller's ISessionsHubHost, exposing app state, settings,
 * the window handle and navigation. Initialize subscribes to AppState changes and activates the
 * controller, and Status and AgentsList changes are forwarded as connection and agent refreshes.
 * Unloading deactivates the controller and drops the subscription, so reusing the page needs
 * another Initialize call. When test environment variables are set, Initialize seeds AppState with
 * fixed agents and sessions and hands them to the controller as a snapshot.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared;
using EvdeVio.Sessions;

namespace EvdeVio.Pages
{
    public sealed partial class SessionsPage : Page, ISessionsHubHost, Presentation.ISettingsPageContentInset
    {
        /// <summary>
        /// Created once by EnsureMounted and reused across later Initialize calls; it stays null
        /// until the first Initialize.
        /// </summary>
        private SessionsHubController? _controller;
        private Microsoft.UI.Reactor.Hosting.ReactorHostControl? _reactorHost;
        private global::EvdeVio.Services.AppState? _appState;
        /// <summary>
        /// Passed into the mounted component's props, so ApplyTopInset updates this same instance
        /// instead of remounting the hub.
        /// </summary>
        private readonly SessionsHubPresentationState _presentation = new();

        private static App CurrentApp => (App)Application.Current;

        public SessionsPage()
        {
            InitializeComponent();
            // Only activation and the AppState subscription are undone here; the controller and
            // Reactor host survive, and EnsureMounted reuses them on the next Initialize.
            Unloaded += (_, _) =>
            {
                _controller?.Deactivate();
                if (_appState is not null)
                    _appState.PropertyChanged -= OnAppStateChanged;
                _appState = null;
            };
        }

        public void Initialize() => Initialize(null);

        public void Initialize(string? agentId)
        {
            // Removes the handler from any previously attached AppState first, so repeated
            // Initialize calls do not stack PropertyChanged handlers.
            if (_appState is not null)
                _appState.PropertyChanged -= OnAppStateChanged;
            _appState = CurrentApp.AppState;
            if (_appState is not null)
                _appState.PropertyChanged += OnAppStateChanged;

            var controller = EnsureMounted();
            var appState = _appState;
            // The fixture path runs only when the accessibility flag is exactly "1" and the tray
            // data directory variable is non-empty.
            if (appState is not null
                && Environment.GetEnvironmentVariable("SELVAVIA_ACCESSIBILITY_TEST_SESSIONS") == "1"
                && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SELVAVIA_TRAY_DATA_DIR")))
            {
                // A second flag chooses the agent list with identity entries; otherwise a single
                // plain agent entry is used.
                var identityFixture = Environment.GetEnvironmentVariable("SELVAVIA_ACCESSIBILITY_TEST_AGENT_IDENTITIES") == "1";
                var agentsJson = identityFixture
                    ? "{\"defaultId\":\"main\",\"mainKey\":\"main\",\"agents\":[\r\n  {\"id\":\"main\",\"identity\":{\"name\":\"Configured assistant\",\"emoji\":\"C\",\"avatarUrl\":\"data:image/svg+xml,%3Csvg%20xmlns='http://www.w3.org/2000/svg'%20width='32'%20height='32'%3E%3Crect%20width='32'%20height='32'%20fill='teal'/%3E%3Ccircle%20cx='16'%20cy='16'%20r='8'%20fill='white'/%3E%3C/svg%3E\"}},\r\n  {\"id\":\"research\",\"identity\":{\"name\":\"Research assistant\",\"emoji\":\"\\ud83d\\udd2c\"}},\r\n  {\"id\":\"fallback\",\"name\":\"No configured icon\"}\r\n]}"
                    : "{\"defaultId\":\"main\",\"mainKey\":\"main\",\"agents\":[{\"id\":\"main\",\"name\":\"Main\"}]}";
                if (identityFixture)
                {
                    // Clone detaches the root element from the JsonDocument, which is disposed at
                    // the end of this block.
                    using var identityAgents = System.Text.Json.JsonDocument.Parse(agentsJson);
                    appState.AgentsList = identityAgents.RootElement.Clone();
                }
                else
                {
                    using var agents = System.Text.Json.JsonDocument.Parse(agentsJson);
                    appState.AgentsList = agents.RootElement.Clone();
                }
                // The sessions cover several statuses, plus a background cron entry and a
                // completed one. Their UpdatedAt values are staggered backwards from now, so their
                // relative recency is fixed.
                appState.Sessions = new[]
                {
                    new SessionInfo { Key = "agent:main:main", IsMain = true, Status = "active", HasActiveRun = true, DisplayName = "SelvaVia Windows Tray", UpdatedAt = DateTime.UtcNow },
                    new SessionInfo { Key = "agent:main:fork", Status = "running", HasActiveRun = false, DisplayName = "SelvaVia Windows Tray", UpdatedAt = DateTime.UtcNow.AddSeconds(-1) },
                    new SessionInfo { Key = "agent:main:deploy-migration", Status = "failed", DisplayName = "Deploy migration", UpdatedAt = DateTime.UtcNow.AddMinutes(-2) },
                    new SessionInfo { Key = "agent:main:research-labels", Status = "timeout", DisplayName = "Research status labels", UpdatedAt = DateTime.UtcNow.AddMinutes(-4) },
                    new SessionInfo { Key = "agent:main:release-notes", Status = "killed", DisplayName = "Draft release notes", UpdatedAt = DateTime.UtcNow.AddMinutes(-6) },
                    new SessionInfo { Key = "agent:main:cron:nightly-cleanup", Status = "active", HasActiveRun = true, DisplayName = "Nightly cleanup", Classification = "cron", IsBackground = true, UpdatedAt = DateTime.UtcNow.AddMinutes(-7) },
                    new SessionInfo { Key = "agent:main:completed-cleanup", Status = "done", DisplayName = "Completed cleanup", UpdatedAt = DateTime.UtcNow.AddMinutes(-8) }
                };
                // Activation comes before UseSnapshot, and the early return skips the ordinary
                // Activate below, so the controller is activated only once per call.
                controller.Activate(agentId);
                controller.UseSnapshot(appState.Sessions);
                return;
            }

            controller.Activate(agentId);
        }

        private SessionsHubController EnsureMounted()
        {
            if (_controller is not null)
                return _controller;

            // The dispatch callback moves controller work onto this page's UI thread. When
            // TryEnqueue returns false, the action is dropped and only a warning is logged.
            _controller = new SessionsHubController(this, action =>
            {
                if (!this.DispatcherQueue.TryEnqueue(() => action()))
                    new AppLogger().Warn("[SessionsPage] Dropped a UI update because the dispatcher rejected it.");
            });
            var controller = _controller;

            // The host is mounted once, with a factory that captures the controller and the
            // presentation state, and then becomes the child of HubHost.
            _reactorHost = new Microsoft.UI.Reactor.Hosting.ReactorHostControl();
            _reactorHost.Mount(_ => Microsoft.UI.Reactor.Factories.Component<SessionsHubRoot, SessionsHubRootProps>(new SessionsHubRootProps(controller, _presentation)));
            HubHost.Child = _reactorHost;
            return controller;
        }

        void Presentation.ISettingsPageContentInset.ApplyTopInset(double topInset) => _presentation.ApplyTopInset(topInset);

        private void OnAppStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Status and AgentsList changes reach the controller, and other property names
            // are ignored. The null check covers changes that arrive before EnsureMounted has
            // created a controller.
            switch (e.PropertyName)
            {
                case nameof(global::EvdeVio.Services.AppState.Status):
                    _controller?.RefreshConnection();
                    break;
                case nameof(global::EvdeVio.Services.AppState.AgentsList):
                    _controller?.RefreshAgents();
                    break;
            }
        }

        Microsoft.UI.Xaml.XamlRoot? ISessionsHubHost.XamlRoot => XamlRoot;
        nint ISessionsHubHost.WindowHandle
        {
            // Returns IntPtr.Zero when no hub window is active or when the native handle lookup
            // throws.
            get
            {
                var window = CurrentApp.ActiveHubWindow;
                if (window is null)
                    return IntPtr.Zero;
                try { return WinRT.Interop.WindowNative.GetWindowHandle(window); }
                catch (Exception) { return IntPtr.Zero; }
            }
        }
        IOperatorGatewayClient? ISessionsHubHost.Client => CurrentApp.GatewayClient;
        /// <summary>
        /// Falls back to an empty list when no AppState is attached, such as after the page
        /// unloads.
        /// </summary>
        IReadOnlyList<SessionInfo> ISessionsHubHost.TrackedSessions => _appState?.Sessions ?? (IReadOnlyList<SessionInfo>)[];
        string? ISessionsHubHost.GatewayName => CurrentApp.ConnectionManager?.CurrentSnapshot.GatewayName;
        System.Text.Json.JsonElement? ISessionsHubHost.AgentsList => _appState?.AgentsList;
        ElementTheme ISessionsHubHost.ActualTheme => ActualTheme;
        bool ISessionsHubHost.ShowCompletedSessions
        {
            // When settings access throws InvalidOperationException, the getter reads as false and
            // the setter does nothing; a successful set is saved immediately.
            get
            {
                try { return CurrentApp.Settings.ShowCompletedSessions; }
                catch (InvalidOperationException) { return false; }
            }
            set
            {
                try
                {
                    CurrentApp.Settings.ShowCompletedSessions = value;
                    CurrentApp.Settings.Save();
                }
                catch (InvalidOperationException) { }
            }
        }
        void ISessionsHubHost.SessionDeleted(string sessionKey) => CurrentApp.NotifySessionDeleted(sessionKey);
        void ISessionsHubHost.OpenChat(string sessionKey)
        {
            // The pending session key is set on the app before navigating to the chat route.
            CurrentApp.PendingChatSessionKey = sessionKey;
            ((Services.IAppCommands)CurrentApp).Navigate("chat");
        }
        void ISessionsHubHost.OpenSessionDashboard(string sessionKey) => ((Services.IAppCommands)CurrentApp).Navigate(Presentation.DashboardsRoute.ForSession(sessionKey));
        void ISessionsHubHost.OpenConnection() => ((Services.IAppCommands)CurrentApp).Navigate("connection");
        void ISessionsHubHost.OpenDashboard() => ((Services.IAppCommands)CurrentApp).OpenDashboard();
    }
}
