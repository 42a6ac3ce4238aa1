/*
 * Tests for the desktop app: automation toasts mounted in a ReactorRoot, app state following a
 * gateway connection, settings saving and save failures, notification dedupe and routing, the
 * service container, and XAML resource coverage. Toast tests share MountToast, which returns the
 * root together with a log of the callbacks the toast fired. The state test drives a stub gateway
 * through a registry, a connection manager and a dedicated UI thread. The private stub types at
 * the end supply the offline parts the service container needs.
 */
using EvdeVio.Automations;
using EvdeVio.Chat;
using EvdeVio.Dashboards;
using EvdeVio.Pages.Usage;
using EvdeVio.Sessions;
using EvdeVio.Systems;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using SelvaVia.Connection.LocalAi;
using SelvaVia.Shared.ExecApprovals;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Services;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Connection;
using SelvaVia.Shared;
using SelvaVia.Shared.Cron;
using SelvaVia.Shared.Sessions;
using Xunit;

namespace SelvaVia.Tests;

public sealed class AppTests
{
    /// <summary>
    /// Builds the toast props with text from LocalizationHelper.GetString, a dismiss callback that
    /// logs "dismiss {id}", and a "Retry" action only when withAction is set. The caller owns the
    /// returned root and must dispose it.
    /// </summary>
    private static (ReactorRoot Root, List<string> Log) MountToast(AutomationsNotice notice, bool isLatest = true, bool withAction = false)
    {
        var log = new List<string>();
        var props = new AutomationToastProps(notice, new AutomationsText(LocalizationHelper.GetString), isLatest, id => log.Add($"dismiss {id}"))
        {
            ActionLabel = withAction ? "Retry" : null,
            Action = withAction ? () => log.Add("retry") : null,
        };
        return (new ReactorRoot(() => Factories.Component<AutomationToast, AutomationToastProps>(props)), log);
    }

    [Fact]
    public async Task FailedRunToastStaysUntilClosedAndRunsItsRecoveryBeforeDismissing()
    {
        // Id 7 is the value the dismiss callback must report, so the log entries below can be
        // matched exactly.
        var (root, log) = MountToast(new AutomationsNotice(AutomationsNoticeKind.RunFailed, "Nightly backup", Detail: "disk full") { Id = 7 }, withAction: true);
        using (root)
        {
            // The latest toast is found under the fixed id "AutomationsNotice", while an older one
            // carries its notice id.
            var bar = Assert.IsType<InfoBarElement>(root.Tree.FindById("AutomationsNotice"));
            Assert.Equal(InfoBarSeverity.Error, bar.Severity);
            Assert.True(bar.IsClosable);
            Assert.Equal("Retry", bar.ActionButtonContent);
            Assert.Contains("Nightly backup", bar.Message);
            Assert.Contains("disk full", bar.Message);
            Assert.Empty(log);

            // One click must run the recovery first and then dismiss, so the expected log is
            // ordered as retry followed by dismiss 7.
            await bar.Click();
            Assert.Equal(["retry", "dismiss 7"], log);

            // Closing the bar directly dismisses the same notice again without running the action.
            bar.OnClosed!();
            Assert.Equal("dismiss 7", log[^1]);
        }
    }

    /// <summary>
    /// Only the reasons "not-due" and "already-running" give an informational toast that cannot be
    /// closed; any other reason, or none, gives an error that can be closed.
    /// </summary>
    [Theory]
    [InlineData("not-due", InfoBarSeverity.Informational, false)]
    [InlineData("already-running", InfoBarSeverity.Informational, false)]
    [InlineData("invalid-spec", InfoBarSeverity.Error, true)]
    [InlineData(null, InfoBarSeverity.Error, true)]
    public void RunNotStartedToastIsAnErrorUnlessTheRunWasMerelyNotDueOrAlreadyRunning(string? reason, InfoBarSeverity severity, bool closable)
    {
        // Mounts under a fresh default context and restores the previous one in finally, so the
        // change never outlasts this test on the thread.
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        try
        {
            var (root, log) = MountToast(new AutomationsNotice(AutomationsNoticeKind.RunNotStarted, "Report", reason) { Id = 3 }, isLatest: false);
            using (root)
            {
                // With isLatest false the element id is "AutomationToastMessage:" plus the notice
                // id, here 3.
                var bar = Assert.IsType<InfoBarElement>(root.Tree.FindById("AutomationToastMessage:3"));
                Assert.Equal(severity, bar.Severity);
                Assert.Equal(closable, bar.IsClosable);
                // A close handler exists exactly when the bar is closable.
                Assert.Equal(closable, bar.OnClosed is not null);
                Assert.Null(bar.ActionButtonContent);
            }

            // Mounting and disposing alone must fire neither the action nor a dismissal.
            Assert.Empty(log);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    [Fact]
    public async Task AppStateFollowsTheOperatorClientOfTheConnectionManagerAndRaisesItsChangesOnTheUiDispatcher()
    {
        // The stub answers with one session, two agents, one connected node and an owner profile,
        // which the state must mirror below.
        await using var gateway = await StubGateway.StartAsync("""
            { "sessions": [ { "key": "agent:main:main", "agentId": "main", "label": "Main", "updatedAt": 1700000003000 } ],
              "agents": [ { "id": "main" }, { "id": "ops" } ],
              "nodes": [ { "nodeId": "node-1", "displayName": "Desk PC", "connected": true } ],
              "profile": { "id": "owner-1", "displayName": "Ada" } }
            """);
        // The registry lives in a fresh temp directory and holds a single active record pointing
        // at the stub.
        var directory = Directory.CreateTempSubdirectory();
        var registry = new GatewayRegistry(Path.Combine(directory.FullName, "gateways.json"));
        registry.Save(new GatewayRecord { Id = "stub", Url = gateway.Url });
        registry.SetActive("stub");
        await using var manager = new GatewayConnectionManager(registry, new DeviceIdentityStore(Path.Combine(directory.FullName, "device.json")));
        using var ui = new UiThread();
        // Captures the managed id of the UI thread so the threads that raised change events can be
        // compared with it.
        var uiThreadId = await ui.Run(() => Task.FromResult(Environment.CurrentManagedThreadId));
        var state = new AppState(new UiThreadDispatcher(ui));
        var raisedOn = new System.Collections.Concurrent.ConcurrentBag<int>();
        state.PropertyChanged += (_, _) => raisedOn.Add(Environment.CurrentManagedThreadId);
        // The manager hands each new operator client to the state, so the state follows reconnects
        // as well as the first connect.
        manager.OperatorClientChanged += (_, e) => state.Attach(e.NewClient);

        await manager.ConnectActiveAsync();
        // Polls until every part of the snapshot has arrived, since sessions, nodes, agents and
        // profile can land separately.
        await Wait.Eventually(() => state.Sessions.Length == 1 && state.Nodes?.Count == 1 && state.AgentsList is not null && state.GatewaySelf is not null);
        Assert.Equal("Ada", state.GatewaySelf!.DisplayName);
        Assert.Equal(ConnectionStatus.Connected, state.Status);
        Assert.Equal("agent:main:main", state.Sessions[0].Key);
        Assert.Equal(["main", "ops"], state.GetAgentIds());
        // Round-trips through the UI thread before checking which threads raised the events.
        await ui.Run(() => Task.FromResult(0));
        Assert.NotEmpty(raisedOn);
        Assert.All(raisedOn, id => Assert.Equal(uiThreadId, id));

        // Stopping the stub drops the connection, which the state must report as a status other
        // than Connected.
        await gateway.DisposeAsync();
        await Wait.Eventually(() => state.Status != ConnectionStatus.Connected);
    }

    [Fact]
    public void SettingsSurviveASaveAndTheStoreAnnouncesEachSave()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        // Load is given a path that does not exist yet.
        var settings = SettingsManager.Load(path);
        // The store wraps the same settings instance, so a save through the settings reaches the
        // store's Changed event.
        var store = new SettingsStore(settings);
        SettingsChangedEventArgs? changed = null;
        store.Changed += (_, e) => changed = e;

        settings.HubNavPaneOpen = false;
        settings.ShowCompletedSessions = true;
        settings.Sandbox.SandboxTimeoutMs = 5_000;
        settings.Save();

        var reloaded = SettingsManager.Load(path);
        Assert.False(reloaded.HubNavPaneOpen);
        Assert.True(reloaded.ShowCompletedSessions);
        Assert.Equal(5_000, reloaded.Sandbox.SandboxTimeoutMs);
        // The first save is announced as version 1.
        Assert.Equal(1, changed?.Version);
        Assert.Equal(5_000, store.Current.Sandbox.SandboxTimeoutMs);
    }

    [Fact]
    public void TheSettingsPageSavesEachChangeAndShowsWhyASaveFailed()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        // The view model saves on every property set, which is why a fresh load already sees the
        // change.
        var page = new SettingsPageViewModel(SettingsManager.Load(Path.Combine(directory, "settings.json")));
        page.ShowCompletedSessions = true;
        Assert.True(SettingsManager.Load(Path.Combine(directory, "settings.json")).ShowCompletedSessions);
        Assert.Null(page.Error);

        // Loading from a directory path makes every save fail; the setter keeps the new value and
        // reports the failure in Error.
        var unwritable = new SettingsPageViewModel(SettingsManager.Load(directory));
        unwritable.HubNavPaneOpen = false;
        Assert.False(unwritable.HubNavPaneOpen);
        Assert.NotNull(unwritable.Error);
    }

    [Fact]
    public void ASaveThatCannotWriteThrowsInvalidOperationAndAnnouncesNothing()
    {
        // The same directory trick makes Save throw, and the version stays 0 because nothing was
        // saved.
        var settings = SettingsManager.Load(Directory.CreateTempSubdirectory().FullName);
        var store = new SettingsStore(settings);
        store.Changed += (_, _) => Assert.Fail("a failed save was announced");

        Assert.Throws<InvalidOperationException>(settings.Save);
        Assert.Equal(0, store.Current.Version);
    }

    [Fact]
    public async Task NotificationsDedupeShowInTheBarAndTheirChatRouteReachesNavigation()
    {
        var service = new AppNotificationService();
        var presenter = new AppNotificationInfoBarPresenter();
        var route = AppNotificationActionRoutes.Chat("agent:main:x");
        // Two notices with the same DedupeKey merge into one entry whose OccurrenceCount is 2.
        service.Show(new AppNotification { Title = "Run failed", DedupeKey = "cron:1", ActionRoute = route, ActionLabel = "Open", Severity = AppNotificationSeverity.Error });
        service.Show(new AppNotification { Title = "Run failed again", DedupeKey = "cron:1", ActionRoute = route, ActionLabel = "Open", Severity = AppNotificationSeverity.Error });

        var shown = Assert.Single(service.Snapshot.ActiveNotifications);
        Assert.Equal(2, shown.OccurrenceCount);
        var bar = presenter.Present(service.Snapshot, null, false, "sessions", "More");
        Assert.Equal(AppNotificationInfoBarActionKind.NotificationRoute, bar.Action.Kind);
        Assert.Equal(AppNotificationInfoBarSeverity.Error, bar.Severity);

        (string Tag, string? Key)? navigated = null;
        // The chat route hands the tag "chat" and its session key to the navigation callback.
        Assert.True(await service.NavigateActionAsync(shown.Id, (tag, key) => { navigated = (tag, key); return Task.FromResult(true); }));
        Assert.Equal(("chat", "agent:main:x"), navigated);

        // A newer notice without a route takes the bar; with the page tag "notifications" its
        // ShowMore action is disabled.
        service.Show(new AppNotification { Title = "Update ready" });
        bar = presenter.Present(service.Snapshot, null, false, "notifications", "More");
        Assert.Equal("Update ready", bar.Notification?.Title);
        Assert.Equal(AppNotificationInfoBarActionKind.ShowMore, bar.Action.Kind);
        Assert.False(bar.Action.IsEnabled);

        // Hiding only affects the presenter; the service still holds both notices until one is
        // dismissed.
        presenter.HideActiveNotifications(service.Snapshot);
        Assert.False(presenter.Present(service.Snapshot, null, false, "sessions", "More").IsVisible);
        service.Dismiss(shown.Id);
        Assert.Equal("Update ready", Assert.Single(service.Snapshot.ActiveNotifications).Title);
    }

    [Fact]
    public void TheServiceContainerResolvesEveryPageViewModelFromTheAppsParts()
    {
        var settings = SettingsManager.Load(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json"));
        // The runtime reads and writes settings.LocalAi, so its changes land in the same settings
        // object.
        var localAi = new LocalAiRuntime(() => settings.LocalAi, saved => settings.LocalAi = saved, () => null);
        // validateScopes makes the provider throw when a scoped service is resolved from the root
        // instead of a scope.
        using var services = new ServiceCollection().AddEvdeVioCore(new AppServiceContext(new InlineDispatcher(), new NoCommands(), settings,
            new ExecApprovalsPresentationStore(), new OfflineHost(), localAi, localAi,
            new DefaultModelGatewayService(() => null, () => GatewayConnectionSnapshot.Disconnected),
            new ModelProviderGatewayService(() => null, () => null, () => null))).BuildServiceProvider(validateScopes: true);
        var scopes = services.GetRequiredService<NavigationScopeManager>();

        // Page view models are resolved from the scope Begin opens; End closes it.
        var provider = scopes.Begin();
        foreach (var viewModel in new[] { typeof(SettingsPageViewModel), typeof(PermissionsPageViewModel), typeof(LocalAiPageViewModel), typeof(DefaultModelPageViewModel) })
            Assert.NotNull(provider.GetRequiredService(viewModel));
        Assert.NotNull(provider.GetRequiredService<IChatComposerFactory>());
        // The container must hand out the caller's settings instance, not a copy it built itself.
        Assert.Same(settings, provider.GetRequiredService<SettingsManager>());
        scopes.End();
    }

    [Fact]
    public void EveryResourceTheAppReadsWithoutAFallbackIsDefinedInXaml()
    {
        // Single throws unless exactly one metadata entry has the key, so a missing path fails the
        // test at once.
        static string Meta(string key) => typeof(AppTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!;
        static IEnumerable<string> Keys(string file) => XDocument.Load(file).Descendants().Select(e => (string?)e.Attribute(XName.Get("Key", "http://schemas.microsoft.com/winfx/2006/xaml"))).OfType<string>();
        // Only one of the two groups matches per hit, so joining them yields the key.
        static IEnumerable<string> Refs(string file) => Regex.Matches(File.ReadAllText(file), @"\{(?:Static|Theme)Resource (\w+)\}|ResourceKey=""(\w+)""").Select(m => m.Groups[1].Value + m.Groups[2].Value);
        var (app, winui) = (Meta("AppSourcePath"), Meta("WinUIGenericXamlPath"));
        var xamls = Directory.GetFiles(app, "*.xaml", SearchOption.AllDirectories);
        // WinUI's own keys: those its generic.xaml defines or reads from the framework (the system colours).
        var defined = xamls.Append(winui).SelectMany(Keys).Concat(Refs(winui)).ToHashSet();
        var read = xamls.SelectMany(Refs).ToHashSet();
        // All C# sources are joined into one string so the key scan below sees every call site.
        var code = string.Join("\n", Directory.GetFiles(app, "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));
        // Theme.Ref and the application's resources: every whole literal key inside the call or indexer.
        foreach (Match call in Regex.Matches(code, @"Theme\.Ref\(|Application\.Current\.Resources\[|\bresources\["))
        {
            // Starting at depth 1 just past the opening bracket, the loop counts brackets until
            // the matching close, leaving end one past it.
            int end = call.Index + call.Length;
            for (var depth = 1; depth > 0; end++) depth += code[end] switch { '(' or '[' => 1, ')' or ']' => -1, _ => 0 };
            // Literals next to a + are skipped, so "Card" + suffix adds nothing while a whole
            // "Card" is kept.
            read.UnionWith(Regex.Matches(code[(call.Index + call.Length)..end], @"(?<!\+\s*)""(\w+)""(?!\s*\+)").Select(m => m.Groups[1].Value));
        }
        // The keys built from a palette index, a colour id or a system hue.
        read.UnionWith(Enumerable.Range(0, DashboardHues.Count).SelectMany(i => new[] { DashboardHues.Strong(i), DashboardHues.Subtle(i), DashboardHues.Wash(i) }));
        read.UnionWith(Enumerable.Range(0, UsageUi.PaletteSize).SelectMany(i => new[] { UsageUi.Palette(i).ResourceKey, UsageUi.PaletteTint(i).ResourceKey }));
        read.UnionWith(SessionAppearance.ColorIds.SelectMany(c => new[] { SessionsHubView.Strong(c).ResourceKey, SessionsHubView.Tint(c).ResourceKey }));
        read.UnionWith(new[] { SystemsHue.Accent, SystemsHue.Violet, SystemsHue.Teal, SystemsHue.Neutral, SystemsHue.Success, SystemsHue.Caution, SystemsHue.Critical }.SelectMany(h => new[] { h.Brush, h.Tint }));
        // A key guarded by ContainsKey has a fallback, so it need not be defined.
        read.ExceptWith(Regex.Matches(code, @"ContainsKey\(""(\w+)""\)").Select(m => m.Groups[1].Value));

        // Any key read but not defined fails the test and is listed in the assertion message.
        Assert.Empty(read.Except(defined));
    }

    /// <summary>
    /// Runs each callback at once on the calling thread and always reports thread access.
    /// </summary>
    private sealed class InlineDispatcher : IUiDispatcher
    {
        public bool HasThreadAccess => true;
        public bool TryEnqueue(Action callback) { callback(); return true; }
    }

    /// <summary>
    /// Navigation does nothing, and TryNavigateAsync always reports that no navigation happened.
    /// </summary>
    private sealed class NoCommands : IAppCommands
    {
        public void Navigate(string tag) { }
        public void OpenDashboard(string? path = null) { }
        public Task<bool> TryNavigateAsync(string route, string? sessionKey) => Task.FromResult(false);
    }

    /// <summary>
    /// Every read returns a new disconnected snapshot, and the event accessors drop handlers, so
    /// Changed never fires.
    /// </summary>
    private sealed class OfflineHost : IPermissionsPageRuntimeHost
    {
        public PermissionsRuntimeSnapshot Current => new(null, RoleConnectionState.Disconnected, PairingStatus.Unknown, []);
        public event EventHandler? Changed { add { } remove { } }
    }
}
