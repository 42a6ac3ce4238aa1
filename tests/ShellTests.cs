/*
 * Checks the workspace window's routing: HubPageRegistry maps each tag, including tags with
 * parameters, to a page type; WorkspaceNavigation.Dispatch picks one of three callbacks per tag
 * kind; WindowManager takes its start tag from a deep-link argument; and TrayMenu builds rows
 * whose actions are replayed through a recording IAppCommands.
 */
using EvdeVio.Pages;
using EvdeVio.Presentation;
using EvdeVio.Services;
using EvdeVio.Windows;
using SelvaVia.Shared;
using Xunit;

namespace SelvaVia.Tests;

/// <summary>The workspace window's navigation: tags to pages, workspace routes and the tray menu.</summary>
public sealed class ShellTests
{
    [Fact]
    public void EveryTagTheCodeNavigatesToResolvesToItsPage()
    {
        // Several tags share a page: agent:ops opens SessionsPage, instances opens SystemsPage,
        // notification-preferences opens SettingsPage, and a dashboards tag with a query string
        // still resolves to DashboardsPage.
        var pages = new Dictionary<string, Type>
        {
            ["connection"] = typeof(ConnectionPage),
            ["sessions"] = typeof(SessionsPage),
            ["agent:ops"] = typeof(SessionsPage),
            ["systems"] = typeof(SystemsPage),
            ["instances"] = typeof(SystemsPage),
            ["config"] = typeof(ConfigPage),
            ["usage"] = typeof(UsagePage),
            ["cron"] = typeof(CronPage),
            ["model"] = typeof(DefaultModelPage),
            ["local-ai"] = typeof(LocalAiPage),
            ["voice"] = typeof(VoiceSettingsPage),
            ["settings"] = typeof(SettingsPage),
            ["notification-preferences"] = typeof(SettingsPage),
            ["permissions"] = typeof(PermissionsPage),
            ["sandbox"] = typeof(SandboxPage),
            ["notifications"] = typeof(NotificationsPage),
            ["debug"] = typeof(DebugPage),
            ["about"] = typeof(AboutPage),
            ["workspace"] = typeof(WorkspacePage),
            ["dashboards"] = typeof(DashboardsPage),
            ["dashboards?session=agent%3Amain%3Ax&agent=main"] = typeof(DashboardsPage),
        };
        // The message names the page actually resolved, or nothing, so a failure shows which tag
        // went wrong.
        foreach (var (tag, page) in pages)
            Assert.True(page == HubPageRegistry.ResolvePageType(tag), $"{tag} shows {HubPageRegistry.ResolvePageType(tag)?.Name ?? "nothing"}, not {page.Name}");
    }

    [Fact]
    public void TagsKeepTheirParametersAndUnknownTagsShowNothing()
    {
        Assert.Equal("ops", HubPageRegistry.ParseAgentId("agent:ops"));
        // An empty agent id falls back to main; a machine parameter is URL-decoded on an instances
        // tag but ignored on a sessions tag.
        Assert.Equal("main", HubPageRegistry.ParseAgentId("agent:"));
        Assert.Equal("node 7", HubPageRegistry.SystemsMachine("instances?machine=node%207"));
        Assert.Null(HubPageRegistry.SystemsMachine("sessions?machine=x"));
        Assert.Equal("dashboards", HubPageRegistry.NavigationTag(DashboardsRoute.ForSession("agent:main:x")));
        Assert.True(HubPageRegistry.IsGatewayPageTag("agent:ops"));
        Assert.False(HubPageRegistry.IsGatewayPageTag("connection"));
        // chat resolves to no page type; Dispatch routes it to the workspace instead.
        Assert.Null(HubPageRegistry.ResolvePageType("chat"));
    }

    [Theory]
    [InlineData("chat", "workspace:Home")]
    [InlineData("ask-selvavia", "workspace:AskSelvaVia")]
    [InlineData("notifications", "workspace:Notifications")]
    [InlineData("settings", "settings:settings")]
    [InlineData(" cron ", "page:cron")]
    [InlineData("agent:", "page:agent:main")]
    public void DispatchRoutesEachKindOfTagToItsCallback(string tag, string expected)
    {
        // Each callback records its route; the page value passes through NormalizeSettingsTag,
        // which yields cron for ' cron ' and agent:main for agent:.
        string? routed = null;
        WorkspaceNavigation.Dispatch(tag,
            destination => routed = "workspace:" + destination.Page,
            page => routed = "page:" + WorkspaceNavigation.NormalizeSettingsTag(page, "main"),
            settings => routed = "settings:" + settings);
        Assert.Equal(expected, routed);
    }

    [Fact]
    public void ADeepLinkArgumentOpensTheWindowAtItsTagElseAtTheFallback()
    {
        string[] args = ["--minimized", "selvavia://dashboards?session=agent%3Amain%3Ax"];
        // Only the argument source and the deep-link predicate are supplied; StartTag runs here
        // without the null callbacks.
        var windows = new WindowManager(new WindowManagerCallbacks(null!, null!, null!, null!, null!, null!, null!, null!, null!, null!,
            () => args, EvdeVio.App.IsDeepLinkArg, null!, null!, null!, null!, null!, null!, null!));

        Assert.Equal("dashboards?session=agent%3Amain%3Ax", windows.StartTag("chat"));
        // The lambda captures args, so reassigning it changes what the next StartTag call sees.
        args = ["--minimized"];
        Assert.Equal("chat", windows.StartTag("chat"));
    }

    [Fact]
    public void TrayMenuOffersTheGatewayPagesOnlyWhileConnectedAndEachRowReachesItsCommand()
    {
        // While disconnected the menu holds a header with an empty action, chat, connection,
        // settings and exit.
        var disconnected = TrayMenu.Rows(ConnectionStatus.Disconnected, null).Select(row => row.Action).ToArray();
        Assert.Equal(["", "chat", "connection", "settings", TrayMenu.ExitAction], disconnected);

        var rows = TrayMenu.Rows(ConnectionStatus.Connected, "Home");
        Assert.True(rows[0].IsHeader);
        Assert.Contains("Home", rows[0].Text);
        var commands = new RecordingCommands();
        var exited = 0;
        // The header reaches no command, the dashboard row opens the dashboard with no path, and
        // the exit row calls the exit callback once instead of a command.
        foreach (var row in rows) TrayMenu.Invoke(row.Action, commands, () => exited++);
        Assert.Equal(["navigate chat", "navigate sessions", "navigate dashboards", "dashboard ", "navigate connection", "navigate settings"], commands.Log);
        Assert.Equal(1, exited);
    }

    private sealed class RecordingCommands : IAppCommands
    {
        public List<string> Log { get; } = [];
        public void Navigate(string tag) => Log.Add("navigate " + tag);
        public void OpenDashboard(string? path = null) => Log.Add("dashboard " + path);
        public Task<bool> TryNavigateAsync(string route, string? sessionKey) => Task.FromResult(true);
    }
}
