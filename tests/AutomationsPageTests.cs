/*
 * Each test connects a real SelvaViaGatewayClient to a StubGateway and builds an AutomationsStore
 * whose work is posted to one UiThread. It then waits until the store reports it is connected and
 * may manage jobs. The tests call the store's save and enable methods on that thread. Each result
 * is checked twice: in the store's State, and by asking the gateway again through the client. A
 * passing test therefore shows that the store's calls reached the gateway and came back into its
 * state.
 */
using EvdeVio.Automations;
using EvdeVio.Helpers;
using SelvaVia.Shared;
using SelvaVia.Shared.Cron;
using Xunit;

namespace SelvaVia.Tests;

/// <summary>
/// The Automations page's jobs as its editor and detail commands call the store (their Reactor views
/// read WinUI statics such as FontWeights, which need Windows), over the real client and the stand-in gateway.
/// </summary>
public sealed class AutomationsPageTests
{
    /// <summary>
    /// Built once from LocalizationHelper.GetString, so FormError turns an error into localized
    /// text; the invalid-form test uses it to check that the text no longer contains the
    /// "Automations_" prefix.
    /// </summary>
    private static readonly AutomationsText Text = new(LocalizationHelper.GetString);

    /// <summary>
    /// Returns all four objects so that each test owns and disposes them with its own using
    /// declarations.
    /// </summary>
    private static async Task<(StubGateway Gateway, SelvaViaGatewayClient Client, UiThread Ui, AutomationsStore Store)> ConnectAsync()
    {
        var gateway = await StubGateway.StartAsync();
        var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        // The store keeps one owner thread, as the app's UI dispatcher is.
        var ui = new UiThread();
        // The last argument is the store's delay function: here every wait it makes through it
        // lasts 20 ms and honours the token, which keeps the tests quick.
        var store = new AutomationsStore("main", () => client, ui.Post, (_, ct) => Task.Delay(20, ct));
        // Refresh runs inside ui.Run so that it executes on the owner thread; the lambda returns 0
        // only because Run takes a function that yields a task with a result.
        await ui.Run(() => { store.Refresh(); return Task.FromResult(0); });
        // The connection and permission flags arrive after Refresh returns, so they are polled
        // before any test saves.
        await Wait.Eventually(() => store.State.Connected && store.State.CanManage);
        return (gateway, client, ui, store);
    }

    [Fact]
    public async Task CreateAndRunThenPauseReachTheGateway()
    {
        var (gateway, client, ui, store) = await ConnectAsync();
        // Disposal runs in reverse order of these declarations: store, ui, client, then gateway.
        await using var _ = gateway;
        await using var __ = client;
        using var ___ = ui;
        using var ____ = store;
        var form = CronJobForm.CreateDefault("main") with { Name = "Standup", PayloadText = "Summarize the day" };

        // The editor's "Create and run" button.
        var saved = Assert.IsType<AutomationsSaveResult.Saved>(await ui.Run(() => store.SaveAsync(form, null, null, runAfterCreate: true)));
        var id = saved.Job.Id;
        // Waits until the new job is listed and no longer in RunningJobIds, so the run started by
        // runAfterCreate has finished before its run log is read.
        await Wait.Eventually(() => store.State.Jobs.Any(job => job.Id == id) && !store.State.RunningJobIds.Contains(id));
        // Exactly one run must exist for the job, and its Summary equals the form's payload text.
        Assert.Equal("Summarize the day", Assert.Single((await client.ListCronRunsAsync(new CronRunsQuery { JobId = id })).Entries).Summary);

        // The detail's Pause command, once confirmed.
        await ui.Run(async () => { await store.SetEnabledAsync(id, false); return 0; });
        // The gateway's copy is checked first; the store's own list updates later, so it is
        // polled.
        Assert.False((await client.GetCronJobAsync(id)).Enabled);
        await Wait.Eventually(() => store.State.Jobs.Single(job => job.Id == id) is { Enabled: false });
    }

    [Theory]
    [InlineData("", null, CronFormField.Name)]
    [InlineData("Standup", " ", CronFormField.Kind)]
    public async Task SavingAnInvalidFormNamesTheFieldAndSendsNothing(string name, string? cron, CronFormField field)
    {
        var (gateway, client, ui, store) = await ConnectAsync();
        await using var _ = gateway;
        await using var __ = client;
        using var ___ = ui;
        using var ____ = store;
        var form = CronJobForm.CreateDefault("main") with { Name = name, PayloadText = "Summarize" };
        // A non-null cron switches the form to a cron schedule; with a whitespace-only expression,
        // the error is expected on the Kind field.
        if (cron is not null) form = form with { ScheduleKind = CronScheduleKind.Cron, CronExpr = cron };

        var invalid = Assert.IsType<AutomationsSaveResult.Invalid>(await ui.Run(() => store.SaveAsync(form, null)));

        // Exactly one error must name the expected field; its value is then rendered through
        // FormError.
        var error = Assert.Single(invalid.Errors, pair => pair.Key == field).Value;
        Assert.DoesNotContain("Automations_", Text.FormError(error));
        // The gateway's job list stays empty, so the invalid form caused no create request.
        Assert.Empty((await client.ListCronJobsAsync(new CronListQuery())).Jobs);
    }
}
