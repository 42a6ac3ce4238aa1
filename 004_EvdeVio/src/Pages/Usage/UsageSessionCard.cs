/*
 * Renders one usage session as an expandable card and keeps its open state in step with the page
 * controller's selected session. Expanding the card selects that session, and collapsing it closes
 * the detail only if this card is the active one. When mounted with Reveal set, the card watches
 * layout passes until its expanded content has real size, then scrolls itself into view once. The
 * _cancelReveal handle is shared by the mount callback, the layout handlers and the effect
 * cleanup, so at most one such watch is attached at a time.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared.Usage;
using EvdeVio.Presentation.Usage;

namespace EvdeVio.Pages.Usage;

internal sealed record UsageSessionCardProps(UsageSessionRowView Row, UsagePageState State,
    UsagePageProps Actions, UsagePageLayout Layout, bool Reveal);

internal sealed class UsageSessionCard : Component<UsageSessionCardProps>
{
    /// <summary>
    /// Detaches the pending reveal handlers; it is null when no reveal is waiting.
    /// </summary>
    Action? _cancelReveal;

    public override Element Render()
    {
        var (open, setOpen) = UseState(false);
        var row = Props.Row;
        // The cleanup runs when the row key changes or the card unmounts, so a pending reveal
        // never outlives the row it was attached for.
        UseEffect(() => () => _cancelReveal?.Invoke(), row.Key);
        var selected = Props.State.Detail?.Key == row.Key;
        // This only opens the card; losing the selection leaves it open.
        UseEffect(() => { if (selected) setOpen(true); }, selected);
        // Cards that are not selected get an idle placeholder detail built from their own key and
        // agent, instead of the shared selected detail.
        var detail = selected
            ? Props.State.Detail!
            : new UsageDetailState(row.Key, row.AgentId, UsageRead<SessionUsageRow>.Idle);
        var expander = Factories.Expander(row.Title,
                UsageSessionsSection.Details(Props.State, detail, Props.Layout, selected ? "" : "_" + row.Key), open,
                value =>
                {
                    setOpen(value);
                    // Reads the controller's live state rather than the props captured at render,
                    // because the toggle fires later than that render.
                    var activeKey = Props.Actions.Controller.State.Detail?.Key;
                    if (value && activeKey != row.Key)
                        Props.Actions.Controller.SelectSession(row.Key, row.AgentId);
                    else if (!value && activeKey == row.Key)
                        Props.Actions.Controller.CloseDetail();
                })
            .HeaderContent(UsageSessionsSection.Row(row, Props.Actions, Props.Layout))
            .HAlign(HorizontalAlignment.Stretch)
            .HorizontalContentAlignment(HorizontalAlignment.Stretch)
            .ItemStatus(UsageUi.S(open ? "Usage_Selected" : "Usage_Sessions_SelectHint"))
            .AutomationName(row.Title)
            .AutomationId("UsageSessionExpander_" + row.Key);
        return Factories.Grid([GridSize.Star(1)], [GridSize.Auto], expander.Grid(0, 0, 1, 1))
            .AutomationId("UsageSessionCard_" + row.Key)
            .OnMountAdd(control => AttachReveal((Grid)control, row.Key));
    }

    void AttachReveal(Grid control, string key)
    {
        // Removes any earlier subscription first, so a remount cannot leave two sets of handlers
        // attached.
        _cancelReveal?.Invoke();
        if (!Props.Reveal) return;
        _cancelReveal = Cancel;
        control.LayoutUpdated += LayoutUpdated;
        control.Unloaded += Unloaded;

        void Cancel()
        {
            control.LayoutUpdated -= LayoutUpdated;
            control.Unloaded -= Unloaded;
            _cancelReveal = null;
        }

        void Unloaded(object sender, RoutedEventArgs args) => Cancel();

        void LayoutUpdated(object? sender, object args)
        {
            // Gives up once reveal is switched off or another session has become the selected one.
            if (!Props.Reveal || Props.Actions.Controller.State.Detail?.Key != key) { Cancel(); return; }
            // Keeps waiting for later layout passes until the grid is loaded, has width, and holds
            // an expanded Expander with nonzero height; scrolling any earlier would use unmeasured
            // sizes.
            if (!control.IsLoaded || control.ActualWidth <= 0 ||
                !control.Children.OfType<Expander>().Any(expander => expander.IsExpanded && expander.ActualHeight > 0))
                return;

            // Unsubscribes before scrolling, so the jump happens once and not on every later
            // layout pass; a ratio of 0 puts the card at the top of the viewport.
            Cancel();
            control.StartBringIntoView(new BringIntoViewOptions
            {
                AnimationDesired = false,
                VerticalAlignmentRatio = 0,
            });
        }
    }
}
