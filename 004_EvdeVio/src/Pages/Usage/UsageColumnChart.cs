/*
 * Renders a column chart in which the Left and Right arrow keys move keyboard focus and selection
 * between columns. Drawing is delegated to UsageCharts.RenderColumns, which receives the selected
 * key, its setter, a key handler and a callback that records each column's button by key. An
 * effect that reruns when the column list changes drops stale buttons and clears a selection whose
 * key has gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace EvdeVio.Pages.Usage;

internal sealed record UsageColumnChartProps(
    IReadOnlyList<UsageCharts.BarColumn> Columns,
    double Ceiling,
    Func<double, string> AxisLabel,
    string AutomationId,
    double PlotHeight,
    double? Average,
    double BarWidth);

internal sealed class UsageColumnChart : Component<UsageColumnChartProps>
{
    public override Element Render()
    {
        var (selected, setSelected) = UseState<string?>(null);
        // Key-to-button map filled by the callback passed to RenderColumns; the arrow handler
        // looks up neighbouring buttons here.
        var buttons = UseRef(new Dictionary<string, Button>());

        UseEffect(() =>
        {
            var active = Props.Columns.Select(static column => column.Key)
                .ToHashSet(StringComparer.Ordinal);

            // ToArray takes a snapshot of the stale keys so that removing them does not change the
            // dictionary while it is being enumerated.
            foreach (var key in buttons.Current.Keys.Where(key => !active.Contains(key)).ToArray())
            {
                buttons.Current.Remove(key);
            }

            if (selected is not null && !active.Contains(selected))
            {
                setSelected(null);
            }
        }, Props.Columns);

        return UsageCharts.RenderColumns(
            Props,
            selected,
            setSelected,
            (index, _, args) =>
            {
                if (args.Key is not (global::Windows.System.VirtualKey.Left or global::Windows.System.VirtualKey.Right) ||
                    Props.Columns.Count == 0)
                {
                    return;
                }

                // At an edge the clamp holds the index in place: Left at index 0 gives -1, which
                // is clamped back to 0.
                var nextIndex = Math.Clamp(index + (args.Key == global::Windows.System.VirtualKey.Left ? -1 : 1), 0, Props.Columns.Count - 1);
                var nextKey = Props.Columns[nextIndex].Key;
                if (!buttons.Current.TryGetValue(nextKey, out var button))
                {
                    return;
                }

                // The selection changes and the event is marked handled only if focus succeeds.
                if (button.Focus(FocusState.Keyboard))
                {
                    setSelected(nextKey);
                    args.Handled = true;
                }
            },
            (key, button) => buttons.Current[key] = button);
    }
}
