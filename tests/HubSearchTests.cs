using EvdeVio.Presentation;
using SelvaVia.Shared;
using Xunit;

namespace SelvaVia.Tests;

/// <summary>The UI thread's queue for the app's parts, on the tests' UiThread.</summary>
internal sealed class UiThreadDispatcher(UiThread thread) : IUiDispatcher
{
    public bool HasThreadAccess => false;

    public bool TryEnqueue(Action callback)
    {
        thread.Post(callback);
        return true;
    }
}

public sealed class HubSearchTests
{
    private const string Seed = """
        {
          "config": { "nova": { "a": 1, "b": 2, "c": 3, "d": 4, "e": 5, "f": 6, "g": 7 }, "port": 1 },
          "agents": [ { "id": "nova", "name": "Nova" }, { "id": "main" } ],
          "cronJobs": [ { "id": "job-1", "name": "Nova digest", "enabled": true, "schedule": { "kind": "every", "everyMs": 60000 } } ],
          "sessions": [ { "key": "agent:main:main", "agentId": "main", "label": "Daily", "updatedAt": 1,
                          "messages": [ { "id": "m1", "role": "user", "text": "please ask nova about the weather", "timestamp": 1 } ] } ]
        }
        """;

    private static HubSearchContext Context(IOperatorGatewayClient client, bool connected) =>
        new(client, "nova", "", connected, 0, [], []);

    private static Task<T> On<T>(UiThread ui, Func<T> read) => ui.Run(() => Task.FromResult(read()));

    [Fact]
    public async Task QueryFindsSettingsAgentsAutomationsAndMessagesGroupedAndShowMorePagesThem()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var ui = new UiThread();
        using var search = new HubSearchController(() => Context(client, true), new UiThreadDispatcher(ui), _ => { }, TimeSpan.Zero);
        await On(ui, () => { search.Open(); search.SetQuery(" nova "); return 0; });
        await Wait.Eventually(() => On(ui, () => search.Statuses.Count == 0 && search.Results.Count > 0).Result);

        var results = await On(ui, () => search.Results);
        IReadOnlyList<HubSearchItem> Group(IReadOnlyList<HubSearchMatch> matches, HubSearchGroup group) =>
            [.. matches.Select(match => match.Item).Where(item => item.Group == group)];
        Assert.Equal("Nova", Assert.Single(Group(results, HubSearchGroup.Agents)).Title);
        Assert.Equal(new HubSearchTarget(HubSearchTargetKind.Page, "cron", "job-1"),
            Assert.Single(Group(results, HubSearchGroup.Automations)).Target);
        var message = Assert.Single(Group(results, HubSearchGroup.Messages));
        Assert.Equal((HubSearchTargetKind.Session, "agent:main:main", "please ask nova about the weather"),
            (message.Target.Kind, message.Target.Value, message.Subtitle));
        var settings = Group(results, HubSearchGroup.Settings);
        Assert.Equal(5, settings.Count);
        Assert.Equal(new HubSearchTarget(HubSearchTargetKind.Page, "config", "nova"), settings[0].Target);
        Assert.True(await On(ui, () => search.HasMoreResults));

        await On(ui, () => { search.ShowMore(); return 0; });
        Assert.Equal(8, Group(await On(ui, () => search.Results), HubSearchGroup.Settings).Count);
        Assert.False(await On(ui, () => search.HasMoreResults));
    }

    [Fact]
    public async Task SearchWithAClientThatIsNotConnectedReportsEverySourceUnavailable()
    {
        await using var client = new SelvaViaGatewayClient("ws://127.0.0.1:9/");
        using var ui = new UiThread();
        using var search = new HubSearchController(() => Context(client, true), new UiThreadDispatcher(ui), _ => { }, TimeSpan.Zero);
        await On(ui, () => { search.Open(); search.SetQuery("nova"); return 0; });
        await Wait.Eventually(() => On(ui, () => search.Statuses.All(status => status.State != "Loading")).Result);

        var statuses = await On(ui, () => search.Statuses);
        Assert.Equal(7, statuses.Count);
        Assert.All(statuses, status => Assert.Equal("Unavailable", status.State));
        Assert.Empty(await On(ui, () => search.Results));
    }

    [Fact]
    public async Task SearchWhileOfflineAsksNoSource()
    {
        await using var client = new SelvaViaGatewayClient("ws://127.0.0.1:9/");
        using var ui = new UiThread();
        using var search = new HubSearchController(() => Context(client, false), new UiThreadDispatcher(ui), _ => { }, TimeSpan.Zero);
        var statuses = await On(ui, () => { search.Open(); search.SetQuery("nova"); return search.Statuses; });
        Assert.Equal(new HubSearchStatus(HubSearchGroup.Messages, "Offline"), Assert.Single(statuses));
    }

    [Fact]
    public async Task APageFoundBySearchOpensItsTag()
    {
        using var ui = new UiThread();
        using var search = new HubSearchController(() => new HubSearchContext(null, "", "", false, 0, [], HubPageRegistry.SearchItems()),
            new UiThreadDispatcher(ui), _ => { }, TimeSpan.Zero);
        var results = await On(ui, () => { search.Open(); search.SetQuery("voice"); return search.Results; });

        var page = Assert.Single(results).Item;
        Assert.Equal(("Voice", HubSearchGroup.Settings, HubSearchTargetKind.Page), (page.Title, page.Group, page.Target.Kind));
        string? shown = null;
        WorkspaceNavigation.Dispatch(page.Target.Value!, _ => { }, tag => shown = tag, tag => shown = tag);
        Assert.Equal(typeof(EvdeVio.Pages.VoiceSettingsPage), HubPageRegistry.ResolvePageType(shown));
    }
}
