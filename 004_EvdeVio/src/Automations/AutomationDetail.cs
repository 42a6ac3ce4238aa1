/*
 * Renders the detail view for one scheduled automation job: a command bar, status and error
 * messages, then a layout pairing schedule, payload and delivery facts with recent run history.
 * Render unpacks the props and keeps two pieces of hook state: the result of the last copy-ID
 * attempt and the key of the expanded run. It passes a copy callback, plus the session key of the
 * first run that has one, into RenderCommands. Runs from the snapshot are used only when the
 * snapshot's runs query targets this job's id; otherwise the run list is empty. RenderCommands
 * decides which commands appear and whether they are enabled from manage rights, connection and
 * busy state, and asks host.Confirm before pausing or removing.
 */
using SelvaVia.Shared;
using SelvaVia.Shared.Cron;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor;
using static Microsoft.UI.Reactor.Factories;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using EvdeVio.Helpers;

namespace EvdeVio.Automations;

/// <summary>
/// Besides the two UseState hooks in Render, everything shown comes from the props: host, snapshot,
/// job, actions and the Narrow flag.
/// </summary>
internal sealed class AutomationDetail : Component<AutomationDetailProps>
{
    public override Element Render()
    {
        var (host, state, job, actions) = Props;
        var t = host.Text;
        // Null means no copy has been attempted. True or false is the value returned by
        // host.CopyText, and selects the success or failure message below.
        var (copied, setCopied) = UseState<bool?>(null);
        // Holds at most one run key, so expanding one run's result collapses whichever was open
        // before.
        var (expandedRun, setExpandedRun) = UseState<string?>(null);
        // Without this check, runs loaded for a previously selected job could appear under this
        // one.
        var runs = state.RunsQuery.JobId == job.Id ? state.Runs : [];
        // While disconnected with a known last-seen time, the heading carries that clock time to
        // show how old the schedule data is. If no time is known, it falls back to the plain
        // heading.
        var scheduleTitle = state.Connected
            ? t["Section_Schedule"]
            : state.LastSeenAtMs is { } seenAt
                ? t.Format("Designer_ScheduleAsOf", t.Clock(seenAt))
                : t["Section_Schedule"];

        // The left column (or the top one when narrow) holds three sections: Schedule, Payload and
        // Delivery, each built by Section.
        Element scheduleColumn = VStack(
            spacing: 16,
            children: [
                Section(scheduleTitle,
                    TextBlock(t.Schedule(job.Schedule))
                        .FontSize(16)
                        .FontWeight(FontWeights.SemiBold)
                        .TextWrapping(TextWrapping.WrapWholeWords)
                        .AutomationId("AutomationScheduleSummary"),
                    AutomationsVisuals.Fact(
                        t["Field_Timezone"],
                        job.Schedule.Kind is SelvaVia.Shared.Cron.CronScheduleKind.Cron
                            ? job.Schedule.Tz ?? t["GatewayTimezone"]
                            : null,
                        "AutomationFactTz"),
                    AutomationsVisuals.Fact(
                        t["NextRun"],
                        job.Enabled
                            ? job.State.NextRunAtMs is { } next ? t.FriendlyDateTime(next) : "—"
                            : t["NotScheduled"],
                        "AutomationNextRun"),
                    AutomationsVisuals.IsAdvanced(job)
                        ? AutomationsVisuals.Fact(t["Field_Expression"], job.Schedule.Expr, "AutomationFactExpr")
                        : Empty(),
                    AutomationsVisuals.IsAdvanced(job)
                        ? AutomationsVisuals.Secondary(t["Schedule_WebManaged"])
                        : Empty(),
                    job.Schedule.Kind is SelvaVia.Shared.Cron.CronScheduleKind.Event
                            or SelvaVia.Shared.Cron.CronScheduleKind.Condition
                            or SelvaVia.Shared.Cron.CronScheduleKind.Webhook
                        && runs.Count == 0
                        ? AutomationsVisuals.Secondary(
                            job.HasTrigger && job.State.TriggerEvalCount is { } checks
                                ? t.Format("Runs_ConditionChecked", checks)
                                : t["Redesign_EventNoRuns"])
                        : Empty()),
                Section(t.PayloadField(job.Payload.Kind),
                    Border(TextBlock(job.Payload.Text)
                            .TextWrapping(TextWrapping.WrapWholeWords)
                            .IsTextSelectionEnabled(true)
                            .AutomationId("AutomationPrompt"))
                        .Padding(12)
                        .CornerRadius(8)
                        .Background(Theme.SubtleFill),
                    AutomationsVisuals.Fact(t["Field_Session"],
                        job.SessionTarget is { } target ? t.SessionTarget(target) : null,
                        "AutomationFactSession"),
                    job.Payload.IsReadOnly
                        ? AutomationsVisuals.Secondary(t["Payload_WebManaged"])
                        : Empty()),
                Section(t["Section_Delivery"],
                    AutomationsVisuals.Fact(
                        t["Field_DeliveryMode"],
                        job.Delivery is { } delivery ? t.DeliveryMode(delivery.Mode) : t["Default"],
                        "AutomationFactDeliveryMode"),
                    AutomationsVisuals.Fact(
                        t["Field_Destination"],
                        job.Delivery?.Target == "owner"
                            ? t["Destination_Owner"]
                            : string.Join(" · ", new[] { job.Delivery?.Channel, job.Delivery?.To }.Where(v => !string.IsNullOrWhiteSpace(v))),
                        "AutomationFactDestination"),
                    AutomationsVisuals.Fact(
                        t["Field_LastDelivery"],
                        job.State.LastDeliveryStatus is { } status ? t.DeliveryStatus(status) : null,
                        "AutomationFactLastDelivery"),
                    AutomationsVisuals.ErrorText(job.State.LastDeliveryError, "AutomationFactDeliveryError")),
            ]);
        // Only "ok" and "error" runs count toward the score. For example, runs with statuses ok,
        // ok, error and an unlisted status give the format arguments 2 and 3.
        var runRows = runs
            .Where(r => r.Status is "ok" or "error")
            .ToArray();
        // The run column holds a heading, a success score, a strip of coloured status pills, a
        // load or error line, up to three expandable results and a web link.
        Element runColumn = VStack(
            spacing: 12,
            children: [
                TextBlock(t["RecentRuns"])
                    .FontSize(16)
                    .FontWeight(FontWeights.SemiBold),
                runRows.Length == 0
                    ? Empty()
                    : AutomationsVisuals.Secondary(
                        t.Format(
                            "Redesign_SuccessCount",
                            runRows.Count(r => r.Status == "ok"),
                            runRows.Length))
                      .AutomationId("AutomationRunScore"),
                HStack(4, runs
                    .Take(20)
                    .Reverse()
                    .Select(run =>
                    {
                        // The strip uses the first 20 runs of the list in reversed order, so the
                        // list's first run is drawn rightmost. Each pill is keyed by run.Key so
                        // pills stay matched to runs across renders.
                        var color = AutomationsVisuals.RunTone(run.Status).Foreground;
                        return (Element)Border(Empty())
                            .Size(12, 8)
                            .CornerRadius(4)
                            .Background(color)
                            .ToolTip(t.RunStatus(run.Status))
                            .WithKey(run.Key);
                    })
                    .ToArray())
                    .AutomationId("AutomationRecentRuns"),
                state.RunsError is { } error
                    ? AutomationsVisuals.ErrorText(error, "AutomationRunsError")
                    : state.RunsLoaded && state.RunsQuery.JobId == job.Id
                        ? runs.Count == 0
                            ? AutomationsVisuals.Secondary(t["Runs_EmptyHint"])
                            : Empty()
                        : AutomationsVisuals.Secondary(t["Runs_Loading"]),
                VStack(8, runs.Take(3).Select((run, index) =>
                        AutomationRunResult.Render(
                            host, run, expandedRun == run.Key,
                            () => setExpandedRun(expandedRun == run.Key ? null : run.Key),
                            index)
                        .WithKey(run.Key))
                    .ToArray()),
                AutomationsVisuals.GlyphButton(
                    "\uE8A7",
                    t["Redesign_AllRunsWeb"],
                    () => host.OpenWeb(job.Id),
                    $"AutomationAllRunsWeb:{job.Id}",
                    state.Connected),
            ]);
        // On wide layouts the two columns share the width equally, and the 8-pixel inner margins
        // on each side leave a 16-pixel gutter. On narrow layouts the run column stacks below.
        Element layout = !Props.Narrow
            ? Grid(
                columns: [GridSize.Star(1), GridSize.Star(1)],
                rows: [GridSize.Auto],
                children: [
                    scheduleColumn.Margin(0, 0, 8, 0).Grid(0, 0),
                    runColumn.Margin(8, 0, 0, 0).Grid(0, 1),
                ])
            : VStack(16, [scheduleColumn, runColumn]);
        // Order from the top: commands, copy result, selection error, failure banner, stream
        // error, then the columns.
        return VStack(16, [
            RenderCommands(host, state, job, actions, () => setCopied(host.CopyText(job.Id)),
                runs.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.SessionKey))?.SessionKey),
            copied is { } copiedValue ? AutomationsVisuals.Secondary(
                copiedValue ? t.Format("CopyId_Done", job.Id) : t["CopyId_Failed"])
                .AutomationId("AutomationCopyIdResult") : Empty(),
            state.SelectedError is { } selectedError ? AutomationsVisuals.ErrorText(selectedError, "AutomationSelectedError") : Empty(),
            job.IsAutoDisabled || job.IsFailing
                ? (InfoBar(
                    job.IsAutoDisabled
                        ? t["Redesign_AutoDisabled"]
                        : job.State.ConsecutiveErrors is { } streak
                            ? t.Format("Redesign_FailureStreak", streak)
                            : t["Redesign_FailedLast"],
                    job.State.AutoDisabled?.ConsecutiveErrors is { } autoStreak
                        ? string.Join(". ", new[]
                        {
                            t.Format("Redesign_FailureStreak", autoStreak),
                            job.State.LastError,
                        }.Where(s => !string.IsNullOrWhiteSpace(s)))
                        : job.State.LastError) with { Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error, IsClosable = false })
                    .AutomationId(job.IsAutoDisabled ? "AutomationAutoDisabled" : "AutomationLastError")
                : Empty(),
            job.State.StreamError is { } streamError ? AutomationsVisuals.ErrorText(streamError, "AutomationStreamError") : Empty(),
            layout.AutomationId("AutomationDetailColumns"),
        ]).AutomationId("AutomationDetail");
    }

    /// <summary>
    /// Gives every section the same 16-point semibold title and 8-pixel spacing between its
    /// children.
    /// </summary>
    private static Element Section(string title, params Element[] children) => VStack(8, [
        TextBlock(title).FontSize(16).FontWeight(FontWeights.SemiBold),
        VStack(8, children),
    ]);

    /// <summary>
    /// Builds two command bars side by side: a stretching primary bar and an overflow-only bar in
    /// an auto-sized column.
    /// </summary>
    private static Element RenderCommands(
        AutomationsHost host,
        AutomationsSnapshot state,
        CronJob job,
        AutomationsActions actions,
        Action copyId,
        string? lastSession)
    {
        var t = host.Text;
        var store = host.Store;
        // Acting needs manage rights and a live connection. It is also blocked while the store
        // reports the job busy or running, or while the job itself says it is running, so commands
        // cannot overlap.
        var canAct = state.CanManage && state.Connected &&
            !state.IsBusy(job.Id) && !state.IsRunning(job.Id) && !job.IsRunning;
        var primary = new List<AppBarItemBase>();
        // The management commands are also shown when disconnected but last known to have manage
        // rights. They then render disabled, because canAct requires Connected, and the bar keeps
        // its shape instead of reflowing.
        if (state.CanManage || (!state.Connected && state.LastKnownCanManage))
        {
            // The returned task is discarded, so nothing here observes the run's completion or
            // failure.
            primary.Add(AppBarButton(t["RunNow"], () => _ = store.RunNowAsync(job.Id), "Play")
                with { IsEnabled = canAct });
            // Pausing goes through a confirmation dialog and runs inside AsyncEventHandlerGuard.
            // Resuming calls the store directly, without confirmation.
            primary.Add(AppBarButton(job.Enabled ? t["Pause"] : t["Resume"],
                    job.Enabled
                        ? () => AsyncEventHandlerGuard.Run(async () =>
                        {
                            if (await host.Confirm(new ConfirmRequest(
                                    t.Format("ConfirmPause_Title", job.Title),
                                    t["ConfirmPause_Body"],
                                    t["Pause"])
                                { Glyph = "\uE769" }))
                            {
                                // Reached only when the user confirms; a declined dialog leaves
                                // the job enabled.
                                await store.SetEnabledAsync(job.Id, false);
                            }
                        }, null, "Pause automation")
                        : () => _ = store.SetEnabledAsync(job.Id, true),
                    job.Enabled ? "Pause" : "Play")
                with { IsEnabled = canAct });
            primary.Add(AppBarSeparator());
            // Advanced jobs cannot be edited here. The label switches to the web variant and the
            // click opens the web view instead of calling actions.Edit.
            primary.Add(AppBarButton(t[AutomationsVisuals.IsAdvanced(job) ? "Redesign_EditWeb" : "Edit"],
                    () =>
                    {
                        if (AutomationsVisuals.IsAdvanced(job))
                            host.OpenWeb(job.Id);
                        else
                            actions.Edit(job);
                    }, "Edit")
                with { IsEnabled = canAct });
        }
        else
        {
            // Without manage rights, Copy ID moves into the primary bar so it stays visible. It
            // also remains in the overflow list.
            primary.Add(AppBarButton(t["CopyId"], copyId, "Copy"));
        }
        // Appears only when some run has a non-blank session key. It opens the chat for the first
        // such run in the list.
        if (lastSession is not null)
            primary.Add(AppBarButton(t["Redesign_LastRunChat"], () => host.OpenChat(lastSession), "Message"));

        // Open in web depends only on the connection, and Copy ID is always enabled. Both are
        // present whatever the manage rights.
        var overflow = new List<AppBarItemBase>
        {
            AppBarButton(t["OpenInWeb"], () => host.OpenWeb(job.Id), "OpenInNewWindow")
                with { IsEnabled = state.Connected },
            AppBarButton(t["CopyId"], copyId, "Copy"),
        };
        if (state.CanManage || (!state.Connected && state.LastKnownCanManage))
        {
            // Copy as new and Remove are gated exactly like the primary management commands.
            overflow.Add(AppBarButton(t["Redesign_CopyAsNew"], () => actions.Duplicate(job), "Copy")
                with { IsEnabled = canAct });
            overflow.Add(AppBarSeparator());
            overflow.Add(AppBarButton(t["Remove"],
                    () => AsyncEventHandlerGuard.Run(ConfirmRemoveAsync, null, "Remove automation"),
                    "Delete")
                with { IsEnabled = canAct });
        }

        // A local function so it can reuse host, t, job and store. The dialog lists owner,
        // schedule and next run; the next run reads "not scheduled" when the job is disabled or
        // has no next time. Removal proceeds only on confirmation.
        async Task ConfirmRemoveAsync()
        {
            if (!await host.Confirm(new ConfirmRequest(
                    t.Format("Popup_RemoveTitle", job.Title),
                    t.Format("Popup_RemoveBody", host.GatewayDisplayName() ?? t["Popup_ConnectedGateway"]),
                    t["Remove"])
                { Glyph = "\uE74D", Destructive = true, Facts =
                [
                    new(t["Field_Agent"], job.Owner ?? t["Unknown"]),
                    new(t["Section_Schedule"], t.Schedule(job.Schedule)),
                    new(t["NextRun"], job.Enabled && job.State.NextRunAtMs is { } n ? t.DateTime(n) : t["NotScheduled"]),
                ] }))
                return;
            await store.RemoveAsync(job.Id);
        }

        return Border(Grid(
            columns: [GridSize.Star(1), GridSize.Auto],
            rows: [GridSize.Auto],
            children: [
                (CommandBar(primary.ToArray()) with
                    {
                        DefaultLabelPosition = Microsoft.UI.Xaml.Controls.CommandBarDefaultLabelPosition.Right,
                    })
                    .Set(native =>
                    {
                        // With dynamic overflow, WinUI moves primary commands into the overflow
                        // menu when the bar runs out of width. The overflow button then appears
                        // only when needed.
                        native.OverflowButtonVisibility = Microsoft.UI.Xaml.Controls.CommandBarOverflowButtonVisibility.Auto;
                        native.IsDynamicOverflowEnabled = true;
                    })
                    .HAlign(HorizontalAlignment.Stretch)
                    .AutomationId($"CronCommands:{job.Id}")
                    .WithKey($"CronCommands:{job.Id}")
                    .Grid(0, 0),
                CommandBar(null, overflow.ToArray())
                    .Set(native =>
                    {
                        // Finds the Open in web button by comparing its label with the localized
                        // string, then swaps in a font glyph icon. If no label matches, the button
                        // keeps its default icon.
                        var button = native.SecondaryCommands.OfType<Microsoft.UI.Xaml.Controls.AppBarButton>()
                            .FirstOrDefault(b => b.Label == t["OpenInWeb"]);
                        if (button is not null)
                        {
                            button.Icon = new Microsoft.UI.Xaml.Controls.FontIcon
                            {
                                Glyph = "\uE8A7",
                                FontFamily = EvdeVio.Helpers.FluentIconCatalog.SymbolThemeFontFamily,
                            };
                        }
                    })
                    .AutomationName(t.Format("MoreActionsFor", job.Title))
                    .AutomationId($"CronMore:{job.Id}")
                    .WithKey($"CronMore:{job.Id}")
                    .Grid(0, 1),
            ]))
            .Padding(0, 0, 0, 8)
            .BorderBrush(Theme.DividerStroke)
            .BorderThickness(0, 0, 0, 1);
    }
}
