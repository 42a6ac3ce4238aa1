using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;

namespace EvdeVio.Chat;

/// <summary>
/// A row of small bars, one per effort stop, lit up to the selected one; all dim when effort is
/// off or the selection is not among the stops.
/// </summary>
internal sealed class ChatEffortGauge : Component<ChatEffortGaugeProps>
{
    private const double BarWidth = 3;
    private const double MaxBarHeight = 12;

    public override Element Render()
    {
        var count = Math.Max(1, Props.StopCount);
        var bars = Enumerable.Range(0, count).Select(index =>
            (Element)Factories.Border(null)
                .Width(BarWidth)
                .Height(MaxBarHeight * (index + 1) / count)
                .CornerRadius(1)
                .VAlign(VerticalAlignment.Bottom)
                .Background(Theme.Ref(!Props.IsOff && index <= Props.SelectedIndex ? "AccentFillColorDefaultBrush" : "ControlStrongFillColorDisabledBrush"))
                .WithKey($"bar{index}")).ToArray();
        return Factories.HStack(2, bars).Height(MaxBarHeight).VAlign(VerticalAlignment.Center).AccessibilityView(AccessibilityView.Raw);
    }
}
