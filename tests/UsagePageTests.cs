/*
 * Drives the usage page against a gateway seeded with four sessions. UsagePageController loads
 * through the client getter, applies its changes through ui.Post, and takes dates from the fixed
 * Today. The tests check the seven-day range, query and sort, the CSV export and its toast, daily
 * chart buckets and contributor totals in UTC, and an export refused when there is no connection.
 * Every state change is awaited by polling, because loads finish on the UI thread.
 */
using EvdeVio.Pages.Usage;
using EvdeVio.Presentation.Usage;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Shared;
using SelvaVia.Shared.Usage;
using Xunit;

namespace SelvaVia.Tests;

public sealed class UsagePageTests
{
    /// <summary>
    /// updatedAt values are Unix milliseconds. "old" lies well outside the seven-day range, and its
    /// large totals would swamp every sum below if it were counted.
    /// </summary>
    private const string Seed = """
        {"sessions":[
          {"key":"agent:main:alpha","agentId":"main","label":"Alpha","updatedAt":1700000003000,"model":"openai/gpt-4o",
           "usage":{"input":60,"output":40,"totalCost":0.1}},
          {"key":"agent:main:beta","agentId":"main","label":"Beta","updatedAt":1700000002000,"model":"anthropic/sonnet",
           "usage":{"input":200,"output":100,"totalCost":0.05}},
          {"key":"agent:ops:gamma","agentId":"ops","label":"Ops review","updatedAt":1699900000000,"model":"openai/gpt-4o",
           "usage":{"input":30,"output":20,"totalCost":0.5}},
          {"key":"agent:main:old","agentId":"main","label":"Old","updatedAt":1690000000000,
           "usage":{"input":999,"output":1,"totalCost":9}}]}
        """;

    private static readonly DateOnly Today = new(2023, 11, 15);

    /// <summary>
    /// Only the controller and the export callback matter to the toast; the other callbacks do
    /// nothing.
    /// </summary>
    private static UsagePageProps Props(UsagePageController controller, UsageExportWorkflow workflow) =>
        new(controller, new UsageViewport(), () => { }, () => { }, _ => { }, workflow.ExportAsync, () => { }, _ => Task.CompletedTask);

    private static string[] Shown(UsagePageController controller) =>
        controller.State.Dashboard!.Sessions!.Rows.Select(row => row.Key).ToArray();

    [Fact]
    public async Task RangeQueryAndSortShapeTheSessionsAndTheCsvExportWritesThem()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var ui = new UiThread();
        // Passing ui.Post as the dispatcher means controller state changes happen on the UI
        // thread, as in the app.
        using var controller = new UsagePageController(() => client, () => Today, ui.Post, utcToday: () => Today);
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Saves into a fresh temp directory named by file; the finally block below removes it.
        var workflow = new UsageExportWorkflow(controller, async (name, content, isCurrent) =>
        {
            Directory.CreateDirectory(file);
            await File.WriteAllTextAsync(Path.Combine(file, name), content);
            return new UsageSavedExport(name, file);
        }, () => true, _ => { });

        ui.Post(controller.Activate);
        // The last seven days leave out the session last active in July.
        await Wait.Eventually(() => controller.State.Phase == UsageLoadPhase.Loaded);
        // The default order is by total tokens, descending: beta 300, alpha 100, gamma 50.
        Assert.Equal(["agent:main:beta", "agent:main:alpha", "agent:ops:gamma"], Shown(controller));

        // Cost descending puts gamma 0.5 first, then alpha 0.1, then beta 0.05.
        ui.Post(() => controller.SetSort(UsageSort.Cost));
        // The sort is set at once and the reload follows, so the rows are awaited rather than the phase.
        await Wait.Eventually(() => controller.State.Phase == UsageLoadPhase.Loaded
            && Shown(controller).SequenceEqual(["agent:ops:gamma", "agent:main:alpha", "agent:main:beta"]));

        // The query keeps only the main agent's sessions and keeps the cost order.
        ui.Post(() => controller.SetQuery("main"));
        await Wait.Eventually(() => controller.State.Phase == UsageLoadPhase.Loaded
            && Shown(controller).SequenceEqual(["agent:main:alpha", "agent:main:beta"]));

        try
        {
            // The export runs on the UI thread because it reads and updates controller state.
            await ui.Run(async () => { await workflow.ExportAsync(UsageExportFormat.SessionsCsv); return 0; });
            var notice = controller.State.ExportNotice!;
            Assert.True(notice.Succeeded);
            // The file name spans the seven days that end on Today.
            Assert.Equal("usage-sessions-2023-11-09_to_2023-11-15.csv", notice.FileName);
            var lines = await File.ReadAllLinesAsync(notice.Path!);
            Assert.StartsWith("key,label,agentId", lines[0]);
            // The exported rows follow the current filter and sort.
            Assert.Equal(["agent:main:alpha", "agent:main:beta"], lines.Skip(1).Select(line => line.Split(',')[0]));
            // alpha's totals are 60 + 40 = 100 tokens and a cost of 0.1.
            Assert.EndsWith(",100,0.1", lines[1]);

            var toast = Assert.IsType<InfoBarElement>(UsageExportFeedback.Toast(controller.State, Props(controller, workflow)));
            Assert.Contains(notice.FileName, toast.Message);
            Assert.NotNull(toast.OnActionButtonClick);
        }
        finally
        {
            if (Directory.Exists(file)) Directory.Delete(file, true);
        }
    }

    [Fact]
    public async Task DailyChartContributorsAndDailyCsvAreSummedFromTheSessionsOnTheChosenClock()
    {
        await using var gateway = await StubGateway.StartAsync(Seed);
        await using var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        using var ui = new UiThread();
        using var controller = new UsagePageController(() => client, () => Today, ui.Post, utcToday: () => Today);

        ui.Post(controller.Activate);
        // Posted after Activate, so the wait needs both the loaded phase and the UTC filter;
        // either alone could match an earlier state.
        ui.Post(() => controller.SetTimeZone(UsageTimeZoneMode.Utc));
        await Wait.Eventually(() => controller.State is { Phase: UsageLoadPhase.Loaded, Filters.TimeZone: UsageTimeZoneMode.Utc });

        var dashboard = controller.State.Dashboard!;
        // Every day of the week has an entry; gamma was last active on the 13th, alpha and beta on the 14th (UTC).
        Assert.True(dashboard.Chart!.CoversRange);
        // gamma has 30 + 20 = 50 tokens; alpha's 100 plus beta's 300 make 400.
        Assert.Equal([(new DateOnly(2023, 11, 13), 50L), (new DateOnly(2023, 11, 14), 400L)],
            dashboard.Chart.Days.Where(day => day.Tokens > 0).Select(day => (day.Date, day.Tokens)));
        (string, long)[] Ranked(UsageContributorKind kind) => [.. dashboard.Contributors[kind].Select(c => (c.Label, c.Tokens))];
        // Contributors run from smallest to largest total. The provider is the model name up to
        // its slash.
        Assert.Equal([("ops", 50L), ("main", 400L)], Ranked(UsageContributorKind.Agent));
        Assert.Equal([("openai/gpt-4o", 150L), ("anthropic/sonnet", 300L)], Ranked(UsageContributorKind.Model));
        Assert.Equal([("openai", 150L), ("anthropic", 300L)], Ranked(UsageContributorKind.Provider));

        var (csv, error) = await ui.Run(() => controller.ExportAsync(UsageExportFormat.DailyCsv));
        Assert.Null(error);
        var lines = csv!.Split('\n');
        // The header plus one line for each of the seven days gives eight lines.
        Assert.Equal(8, lines.Length);
        // Line six is the day both main sessions fall on: input 60 + 200 = 260, output 40 + 100 =
        // 140, two zero columns and a total of 400.
        Assert.StartsWith("2023-11-14,260,140,0,0,400,", lines[6]);
    }

    [Fact]
    public async Task ExportWithoutAConnectionIsRefusedWithTheOfflineNotice()
    {
        using var ui = new UiThread();
        // A client getter that returns null stands for having no gateway connection.
        using var controller = new UsagePageController(() => null, () => Today, ui.Post);
        var saved = false;
        var workflow = new UsageExportWorkflow(controller, (_, _, _) => { saved = true; return Task.FromResult(new UsageSavedExport("x", "y")); }, () => true, _ => { });

        await ui.Run(async () => { await workflow.ExportAsync(UsageExportFormat.SessionsCsv); return 0; });

        // The export is refused before anything is saved.
        Assert.False(saved);
        Assert.Equal(UsageExportError.Offline, controller.State.ExportNotice!.Error);
        Assert.Equal("Connect to a gateway to export usage.", UsageExportPresenter.Message(UsageExportError.Offline));
    }
}
