/*
 * Renders the connection page from hook state and reruns whenever the manager raises
 * SnapshotChanged or the pairing coordinator raises ApprovalsChanged. Both subscriptions are
 * removed in their effect cleanup. Each action button goes through Act, which marks the view busy,
 * clears the old error and shows any failure. The typed URL is probed by an
 * AddGatewayConnectivityTest whose progress text lives in the probe state.
 */
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Services;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Connection;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Pages;

internal sealed record ConnectionPageProps(GatewayRegistry Registry, GatewayConnectionManager Manager, GatewayDirectConnectService Service,
    PairingApprovalCoordinator Pairing);

/// <summary>
/// One row per saved gateway (name, URL, state badge, Connect / Disconnect as ConnectionPageRowState
/// decides, Remove), the pending pairing requests with Approve / Reject, and the add form, whose URL is
/// probed as it is typed.
/// </summary>
internal sealed class ConnectionPageView : Component<ConnectionPageProps>
{
    public override Element Render()
    {
        var (registry, manager, service, pairing) = Props;
        // Only the setter is used, to force a rerender on each snapshot. The rows read live state
        // from the manager through ConnectionStatusPresenter.Overall.
        var (_, setSnapshot) = UseState(manager.CurrentSnapshot);
        var (requests, setRequests) = UseState(pairing.Current);
        var (url, setUrl) = UseState("");
        var (token, setToken) = UseState("");
        var (probe, setProbe) = UseState("");
        var (error, setError) = UseState<string?>(null);
        var (busy, setBusy) = UseState(false);
        // The result text key is built from the outcome name, so each outcome needs a
        // ConnectionPage_Probe_<outcome> string. Otherwise the key itself is shown, with the
        // status formatted into it if it holds a placeholder.
        var test = UseMemo(() => new AddGatewayConnectivityTest(
            () => true,
            () => setProbe(S("ConnectionPage_Probe_Testing")),
            (outcome, status) => setProbe(LocalizationHelper.Format($"ConnectionPage_Probe_{outcome}", status))));
        // Cleanup also stops any pending probe, so no probe can call setProbe after the view is
        // gone.
        UseEffect(() =>
        {
            EventHandler<GatewayConnectionSnapshot> changed = (_, snapshot) => setSnapshot(snapshot);
            manager.SnapshotChanged += changed;
            return () =>
            {
                manager.SnapshotChanged -= changed;
                test.Stop();
            };
        }, manager);
        UseEffect(() =>
        {
            EventHandler changed = (_, _) => setRequests(pairing.Current);
            pairing.ApprovalsChanged += changed;
            return () => pairing.ApprovalsChanged -= changed;
        }, pairing);

        // Wraps an action so that a null result counts as success, and a result with any status
        // other than Connected shows that result's Error. Exceptions show their message. Busy is
        // always reset in finally.
        Func<Task> Act(Func<Task<GatewayOperatorConnectionResult?>> action) => async () =>
        {
            setBusy(true);
            setError(null);
            try
            {
                if (await action() is { Status: not GatewayOperatorConnectionStatus.Connected } refused) setError(refused.Error);
            }
            catch (Exception ex)
            {
                setError(ex.Message);
            }
            finally
            {
                setBusy(false);
            }
        };

        var overall = ConnectionStatusPresenter.Overall(manager);
        var rows = registry.Gateways.Select(gateway =>
        {
            var isActive = gateway.Id == registry.ActiveGatewayId;
            // Disconnect is offered only on the active gateway, and only when the overall state
            // allows it from the badge.
            var live = isActive && ConnectionPageRowState.CanDisconnectFromBadge(overall);
            // The URL, and the friendly name when present, are passed through the sanitizer before
            // display.
            var shownUrl = ConnectionCardPlanSanitizer.SanitizeGatewayUrl(gateway.Url);
            var cells = new List<Element?>
            {
                TextBlock(string.IsNullOrWhiteSpace(gateway.FriendlyName) ? shownUrl : ConnectionCardPlanSanitizer.Sanitize(gateway.FriendlyName)),
                TextBlock(shownUrl),
            };
            if (isActive && ConnectionPageRowState.HasActiveRowBadge(overall))
                cells.Add(TextBlock(S(ConnectionStatusPresenter.LabelKey(overall))).AutomationId($"ConnectionBadge:{gateway.Id}"));
            if (live)
                cells.Add(Button(S("ConnectionPage_Disconnect"), Act(async () => { await service.DisconnectAsync(); return null; })).AutomationId($"ConnectionDisconnect:{gateway.Id}"));
            // While an action is running, busy is passed as a disallowed toggle, so a second
            // Connect cannot be started.
            if (ConnectionPageRowState.ShouldShowConnect(isActive, live, allowConnectionToggle: !busy))
                cells.Add(Button(S("ConnectionPage_Connect"), Act(async () => await service.SwitchAsync(gateway.Id))).AutomationId($"ConnectionConnect:{gateway.Id}"));
            cells.Add(Button(S("ConnectionPage_Remove"), Act(async () => { await service.RemoveAsync(gateway.Id); return null; })).AutomationId($"ConnectionRemove:{gateway.Id}"));
            // Keyed by gateway id so that rows keep their identity when the list changes.
            return (Element?)HStack(12, [.. cells]).WithKey(gateway.Id);
        });

        var pairingRows = requests.Select(request => (Element?)HStack(12,
            TextBlock(request.DisplayName ?? request.DeviceId),
            request.Platform is null ? null : TextBlock(request.Platform),
            Button(S("ConnectionPage_Approve"), Act(async () => { await pairing.ApproveAsync(request); return null; })).AutomationId($"ConnectionApprove:{request.Key}"),
            Button(S("ConnectionPage_Reject"), Act(async () => { await pairing.RejectAsync(request); return null; })).AutomationId($"ConnectionReject:{request.Key}"))
            .WithKey(request.Key));

        // An empty or whitespace URL only sets an error and never calls the service.
        var add = Button(S("ConnectionPage_Add"), string.IsNullOrWhiteSpace(url)
            ? () =>
            {
                setError(S("ConnectionPage_UrlRequired"));
                return Task.CompletedTask;
            }
            : Act(async () =>
            {
                var result = await service.AddAsync(url, token);
                // The form is cleared only on Connected. Otherwise the input stays for correction,
                // and the returned result lets Act show the error.
                if (result.Status == GatewayOperatorConnectionStatus.Connected)
                {
                    test.Stop();
                    setUrl("");
                    setToken("");
                    setProbe("");
                }
                return result;
            }));

        // A null child, such as the pairing header when there are no requests or the InfoBar when
        // there is no error, renders nothing.
        return VStack(16,
            TextBlock(S("ConnectionPage_Title")),
            VStack(8, [.. rows]),
            requests.Count == 0 ? null : TextBlock(S("ConnectionPage_PairingRequests")).AutomationId("ConnectionPairingRequests"),
            VStack(8, [.. pairingRows]),
            TextBox(url, value =>
            {
                setUrl(value);
                // Every keystroke schedules a probe of the value just typed.
                test.Schedule(value);
            }, S("ConnectionPage_Url")).AutomationId("ConnectionUrl"),
            PasswordBox(token, setToken, S("ConnectionPage_Token")).AutomationId("ConnectionToken"),
            TextBlock(probe).AutomationId("ConnectionProbe"),
            add.AutomationId("ConnectionAdd"),
            error is null ? null : (InfoBar(message: error) with { Severity = InfoBarSeverity.Error, OnClosed = () => setError(null) }).AutomationId("ConnectionError"));
    }

    private static string S(string key) => LocalizationHelper.GetString(key);
}
