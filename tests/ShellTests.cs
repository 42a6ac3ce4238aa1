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
    [Theory]
    [InlineData("connection", typeof(ConnectionPage))]
    [InlineData("sessions", typeof(SessionsPage))]
    [InlineData("agent:ops", typeof(SessionsPage))]
    [InlineData("systems", typeof(SystemsPage))]
    [InlineData("instances", typeof(SystemsPage))]
    [InlineData("config", typeof(ConfigPage))]
    [InlineData("usage", typeof(UsagePage))]
    [InlineData("cron", typeof(CronPage))]
    [InlineData("model", typeof(DefaultModelPage))]
    [InlineData("local-ai", typeof(LocalAiPage))]
    [InlineData("voice", typeof(VoiceSettingsPage))]
    [InlineData("settings", typeof(SettingsPage))]
    [InlineData("notification-preferences", typeof(SettingsPage))]
    [InlineData("permissions", typeof(PermissionsPage))]
    [InlineData("sandbox", typeof(SandboxPage))]
    [InlineData("notifications", typeof(NotificationsPage))]
    [InlineData("debug", typeof(DebugPage))]
    [InlineData("about", typeof(AboutPage))]
    [InlineData("workspace", typeof(WorkspacePage))]
    [InlineData("dashboards", typeof(DashboardsPage))]
    [InlineData("dashboards?session=agent%3Amain%3Ax&agent=main", typeof(DashboardsPage))]
    public void EveryTagTheCodeNavigatesToResolvesToItsPage(string tag, Type page) =>
        Assert.Equal(page, HubPageRegistry.ResolvePageType(tag));

    [Fact]
    public void TagsKeepTheirParametersAndUnknownTagsShowNothing()
    {
        Assert.Equal("ops", HubPageRegistry.ParseAgentId("agent:ops"));
        Assert.Equal("main", HubPageRegistry.ParseAgentId("agent:"));
        Assert.Equal("node 7", HubPageRegistry.SystemsMachine("instances?machine=node%207"));
        Assert.Null(HubPageRegistry.SystemsMachine("sessions?machine=x"));
        Assert.Equal("dashboards", HubPageRegistry.NavigationTag(DashboardsRoute.ForSession("agent:main:x")));
        Assert.True(HubPageRegistry.IsGatewayPageTag("agent:ops"));
        Assert.False(HubPageRegistry.IsGatewayPageTag("connection"));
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
        string? routed = null;
        WorkspaceNavigation.Dispatch(tag,
            destination => routed = "workspace:" + destination.Page,
            page => routed = "page:" + WorkspaceNavigation.NormalizeSettingsTag(page, "main"),
            settings => routed = "settings:" + settings);
        Assert.Equal(expected, routed);
    }

    [Fact]
    public void TrayMenuOffersTheGatewayPagesOnlyWhileConnectedAndEachRowReachesItsCommand()
    {
        var disconnected = TrayMenu.Rows(ConnectionStatus.Disconnected, null).Select(row => row.Action).ToArray();
        Assert.Equal(["", "chat", "connection", "settings", TrayMenu.ExitAction], disconnected);

        var rows = TrayMenu.Rows(ConnectionStatus.Connected, "Home");
        Assert.True(rows[0].IsHeader);
        Assert.Contains("Home", rows[0].Text);
        var commands = new RecordingCommands();
        var exited = 0;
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
