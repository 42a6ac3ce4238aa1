/*
 * Renders one automations notice as an InfoBar toast and removes it through the caller's Dismiss
 * callback, keyed by notice Id. Non-error notices close on a timer: 4 seconds, or 7 when an action
 * button is shown. Error notices stay until the user closes them. The effect is keyed on the Id
 * and on whether an action is present, so a change to either cancels the old timer and starts a
 * new one.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared.Cron;

namespace EvdeVio.Automations;

internal sealed record AutomationToastProps(AutomationsNotice Notice, AutomationsText Text, bool IsLatest, Action<long> Dismiss)
{
    public string? ActionLabel { get; init; }

    /// <summary>Caller-owned recovery action; the toast closes after invoking it.</summary>
    public Action? Action { get; init; }
}

internal sealed class AutomationToast : Component<AutomationToastProps>
{
    private static readonly TimeSpan NormalLifetime = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan ActionLifetime = TimeSpan.FromSeconds(7);

    public override Element Render()
    {
        var (notice, text, isLatest, dismiss) = Props;
        // An action button needs both a callback and a non-empty label; with only one of them the
        // toast behaves as plain.
        var hasAction = Props.Action is not null && !string.IsNullOrEmpty(Props.ActionLabel);
        UseEffect(() =>
        {
            if (notice.IsError) return () => { };
            var cts = new CancellationTokenSource();
            // Every notice must leave; an action prolongs the reading time but is not immortal.
            Task.Delay(hasAction ? ActionLifetime : NormalLifetime, cts.Token).ContinueWith(task =>
            {
                // ContinueWith also runs after cancellation, so this check stops a toast that was
                // replaced or unmounted from being dismissed.
                if (!task.IsCanceled) dismiss(notice.Id);
            }, TaskScheduler.FromCurrentSynchronizationContext());
            return () => cts.Cancel();
        }, notice.Id, hasAction);
        var (_, message) = text.Notice(notice);
        var severity = notice.IsError
            ? InfoBarSeverity.Error
            : notice.IsInformational ? InfoBarSeverity.Informational : InfoBarSeverity.Success;

        var bar = Factories.InfoBar(message: message) with
        {
            Severity = severity,
            IsClosable = notice.IsError,
            ActionButtonContent = hasAction ? Props.ActionLabel : null,
            OnActionButtonClick = hasAction
                ? () =>
                {
                    Props.Action!();
                    dismiss(notice.Id);
                }
                : null,
            OnClosed = notice.IsError ? () => dismiss(notice.Id) : null,
        };
        return bar
            .MaxWidth(AutomationsVisuals.ToastMaxWidth)
            .AutomationName(message)
            .AutomationId(isLatest ? "AutomationsNotice" : $"AutomationToastMessage:{notice.Id}");
    }
}
