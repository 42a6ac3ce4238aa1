/*
 * Renders the chat toolbar's context-usage control from its props. It draws nothing when no
 * context window is known; otherwise it draws a 32-pixel button holding a two-path ring, inside a
 * flyout whose popover shows used and limit, the latest run's input and output tokens, and
 * throughput. Render subscribes to the throughput source's change event for its own thread and
 * bumps a state counter to render again. Each ring path caches its arc geometry in a weak table,
 * so an unchanged percentage reuses it. The ring and the bar use the same two thresholds.
 */
namespace EvdeVio.Chat;

using EvdeVio.Helpers;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using System.Globalization;
using System.Runtime.CompilerServices;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.TreeExtensions;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.GridExtensions;

/// <summary>
/// Session context-window usage in the chat toolbar: a radial fill (context used as a
/// fraction of the window) with exact counts in a popover.
/// </summary>
internal sealed class ChatContextUsageIndicator : Component<ChatContextUsageIndicatorProps>
{
    // Fill percentages at which the ring and the bar switch to the warning and critical tones.
    internal const int WarningPercent = 85;
    internal const int CriticalPercent = 95;

    /// <summary>
    /// Arcs are centred at (8, 8), half of this 16-pixel size.
    /// </summary>
    const double RingSize = 16;
    /// <summary>
    /// A radius of 6.5 leaves a 1.5-pixel margin, which holds half of the 2.5-pixel stroke (1.25
    /// pixels) inside the 16-pixel box.
    /// </summary>
    const double RingRadius = 6.5;
    const double PopoverWidth = 300;
    /// <summary>
    /// The padding is applied on every side, and twice of it is subtracted from the popover width
    /// to get the bar width.
    /// </summary>
    const double PopoverPadding = 14;

    public override Element Render()
    {
        // Calling setRenderVersion with a new value makes the component render again, which
        // re-reads the throughput.
        var (renderVersion, setRenderVersion) = UseState(0);
        // The ref keeps the counter across renders and also serves as the lock object.
        var subscribedRenderVersion = UseRef(0);
        // The effect is re-run, unsubscribing first, when the throughput source or the thread id
        // changes; a null source is keyed by an empty string.
        UseEffect(() =>
        {
            var source = Props.Throughput;
            if (source is null)
            {
                // With no source there is nothing to subscribe to, so the cleanup does nothing.
                return () => { };
            }

            void OnChanged(string? changedThreadId)
            {
                // Changes for other threads are ignored; the comparison is ordinal, and two nulls
                // count as equal.
                if (!string.Equals(changedThreadId, Props.ThreadId, StringComparison.Ordinal))
                {
                    return;
                }
                // Incrementing under the lock gives each change its own version, so concurrent
                // raises cannot hand the state the same value twice.
                lock (subscribedRenderVersion)
                {
                    subscribedRenderVersion.Current++;
                    setRenderVersion(subscribedRenderVersion.Current);
                }
            }
            source.ThroughputChanged += OnChanged;
            // The returned cleanup removes this handler, so an old source stops triggering
            // renders.
            return () => source.ThroughputChanged -= OnChanged;
        }, Props.Throughput ?? (object)string.Empty, Props.ThreadId);

        // A missing usage, or a context size of zero or less, ends the render here.
        if (Props.Usage is not { } usage || usage.ContextTokens <= 0)
        {
            // Nothing to meter (no context window known): contribute no element.
            return Empty();
        }

        // A null percent counts as 0, and the value is clamped, so 130 shows as 100.
        var percent = Math.Clamp(usage.Percent ?? 0, 0, 100);
        var used = ChatUsageFormatter.FormatCompact(usage.UsedTokens);
        var limit = ChatUsageFormatter.FormatCompact(usage.ContextTokens);
        // The summary fills in used, limit and percent, and becomes the button's automation name.
        var summary = string.Format(CultureInfo.CurrentCulture,
            Localized("Chat_ContextUsage_SummaryFormat", "Session context usage: {0} of {1} ({2}%)"),
            used,
            limit,
            percent);

        // The click handler is empty; the popover is opened through the Flyout the button is
        // wrapped in below.
        var trigger = Button(Ring(percent), () => { })
            .Resources(ChatVisuals.ToolbarButtonResources)
            .Width(32)
            .Height(32)
            .MinWidth(32)
            .MinHeight(32)
            .Padding(0)
            .CornerRadius(4)
            .BorderThickness(0)
            .AutomationId("ChatContextUsage")
            .AutomationName(summary)
            .ToolTip(Localized("Chat_ContextUsage_Open", "Open context usage details"));

        // Without a source, the empty stats are shown.
        var throughput = Props.Throughput?.GetThroughput(Props.ThreadId) ?? ChatThroughputStats.Empty;
        return Flyout(trigger, Popover(percent, used, limit, usage.InputTokens, usage.OutputTokens, throughput, Props.TurnActive, Props.ViewportWidth))
            .Set(ChatVisuals.StylePicker)
            .VAlign(VerticalAlignment.Center);
    }

    // A 16px ring whose arc covers the used fraction; the arc's style changes
    // past the warning and critical thresholds.
    static Element Ring(int percent)
    {
        // For example, 90% picks the warning style and 97% the critical style; 85 and 95
        // themselves already switch tone.
        var tone = percent >= CriticalPercent ? "ChatContextRingCriticalStyle"
            : percent >= WarningPercent ? "ChatContextRingWarningStyle"
            : "ChatContextRingStyle";
        // Hit testing is off, so clicks reach the button, and the Raw accessibility view keeps the
        // ring out of the tree while the button carries the spoken summary.
        return Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Star(1) },
            new Element[]
            {
                // Base ring (the remainder track).
                Path2D()
                    .Width(RingSize)
                    .Height(RingSize)
                    .StrokeThickness(2.5)
                    .Opacity(0.22)
                    .Set(path =>
                    {
                        // The track always asks for 100%, which gives a full circle drawn at 0.22
                        // opacity.
                        SetGeometry(path, 100);
                        path.Stretch = Microsoft.UI.Xaml.Media.Stretch.None;
                        path.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["ChatContextRingStyle"];
                        // Clear any local stroke so the style's stroke applies.
                        path.ClearValue(Microsoft.UI.Xaml.Shapes.Shape.StrokeProperty);
                    }),
                // Filled arc, styled by the tone thresholds.
                Path2D()
                    .Width(RingSize)
                    .Height(RingSize)
                    .StrokeThickness(2.5)
                    .StrokeStartLineCap(Microsoft.UI.Xaml.Media.PenLineCap.Round)
                    .StrokeEndLineCap(Microsoft.UI.Xaml.Media.PenLineCap.Round)
                    .Set(path =>
                    {
                        SetGeometry(path, percent);
                        path.Stretch = Microsoft.UI.Xaml.Media.Stretch.None;
                        // The style is looked up by the tone's resource key on every Set.
                        path.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources[tone];
                        path.ClearValue(Microsoft.UI.Xaml.Shapes.Shape.StrokeProperty);
                    }),
            })
            .Width(RingSize)
            .Height(RingSize)
            .AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw)
            .Set(grid => { grid.IsHitTestVisible = false; });
    }

    // Per-path record of the applied geometry, so an unchanged percentage keeps its geometry.
    static readonly ConditionalWeakTable<Microsoft.UI.Xaml.Shapes.Path, PathGeometryState> s_geometry = new();

    static void SetGeometry(Microsoft.UI.Xaml.Shapes.Path path, int percent)
    {
        // GetValue creates the state on first use; the weak table drops it once the path is
        // collected.
        var state = s_geometry.GetValue(path, _ => new PathGeometryState());
        // The geometry is skipped only if the percent is unchanged and the path still holds the
        // geometry set here; if something else replaced Data, it is rebuilt. At 0%, both values
        // are null, so nothing is done.
        if (state.Percent == percent && path.Data == state.Geometry)
        {
            return;
        }

        var geometry = CreateArc(percent);
        path.Data = geometry;
        state.Percent = percent;
        state.Geometry = geometry;
    }

    sealed class PathGeometryState
    {
        /// <summary>
        /// Starting at -1 means the first call never matches a real percentage.
        /// </summary>
        public int Percent { get; set; } = -1;
        public Microsoft.UI.Xaml.Media.Geometry? Geometry { get; set; }
    }

    static Microsoft.UI.Xaml.Media.Geometry? CreateArc(int percent)
    {
        if (percent <= 0)
        {
            // At 0% or less, the path gets no geometry, so no arc is drawn.
            return null;
        }
        if (percent >= 100)
        {
            // An arc from a point back to itself draws nothing, so a full ring uses an ellipse of
            // the same radius.
            return new Microsoft.UI.Xaml.Media.EllipseGeometry
            {
                Center = new global::Windows.Foundation.Point(8, 8),
                RadiusX = RingRadius,
                RadiusY = RingRadius,
            };
        }

        // The angle runs clockwise from twelve o'clock: 25% gives π/2, so the end point is (8 +
        // 6.5, 8) = (14.5, 8), and 75% gives 3π/2, with the end point at (1.5, 8).
        var angle = (percent / 100.0) * 2 * Math.PI;
        var figure = new Microsoft.UI.Xaml.Media.PathFigure
        {
            StartPoint = new global::Windows.Foundation.Point(8, 8 - RingRadius),
            IsClosed = false,
            IsFilled = false,
        };
        figure.Segments.Add(new Microsoft.UI.Xaml.Media.ArcSegment
        {
            Point = new global::Windows.Foundation.Point(8 + (RingRadius * Math.Sin(angle)), 8 - (RingRadius * Math.Cos(angle))),
            Size = new global::Windows.Foundation.Size(RingRadius, RingRadius),
            IsLargeArc = percent > 50,
            SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection.Clockwise,
        });
        var geometry = new Microsoft.UI.Xaml.Media.PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    // A titled used/limit fill bar with the exact counts beside it, the latest run's
    // token counts, then the throughput stats row.
    static Element Popover(int percent, string used, string limit, long? inputTokens, long? outputTokens, ChatThroughputStats throughput, bool turnActive, double viewportWidth)
    {
        // The bar uses the same thresholds as the ring, with system caution and critical brushes.
        var tone = percent >= CriticalPercent ? "SystemFillColorCriticalBrush"
            : percent >= WarningPercent ? "SystemFillColorCautionBrush"
            : "AccentFillColorDefaultBrush";
        // A viewport of 200 gives 176 pixels, and a wide one is capped at 300; the floor of 80
        // holds on very narrow views.
        var popoverWidth = Math.Clamp(viewportWidth - 24, 80, PopoverWidth);
        var barWidth = popoverWidth - (PopoverPadding * 2);
        // The fill width is rounded: with a 272-pixel bar (300 − 2 × 14), 90% gives 244.8, so the
        // fill is 245 pixels.
        var track = Border(Border(Empty())
                .Width(Math.Round(barWidth * percent / 100.0))
                .CornerRadius(2.5)
                .HAlign(Microsoft.UI.Xaml.HorizontalAlignment.Left)
                .Background(Theme.Ref(tone)))
            .Height(5)
            .CornerRadius(2.5)
            .Background(Theme.Ref("ChatStrokeBrush"))
            .Margin(0, 8, 0, 10)
            .AccessibilityView(Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        return VStack(0, new Element[]
            {
                Grid(new[] { GridSize.Star(1), GridSize.Star(1) }, new[] { GridSize.Auto },
                    new Element[]
                    {
                        SectionLabel(Localized("Chat_ContextUsage_ContextWindow", "Context window")).VAlign(VerticalAlignment.Center).Grid(row: 0, column: 0),
                        TextBlock($"{used} / {limit} · {percent}%")
                            .FontSize(13)
                            .FontWeight(FontWeights.SemiBold)
                            .TextWrapping(TextWrapping.Wrap)
                            .TextAlignment(Microsoft.UI.Xaml.TextAlignment.Right)
                            .Foreground(Theme.Ref("ChatTextBrush"))
                            .Margin(8, 0, 0, 0)
                            .VAlign(VerticalAlignment.Center)
                            .AutomationId("ChatContextUsageValue")
                            .Grid(row: 0, column: 1),
                    }),
                track,
                Border(Empty()).Height(1).Background(Theme.Ref("ChatStrokeBrush")),
                SectionLabel(Localized("Chat_ContextUsage_LatestRunTokens", "Latest run tokens")).Margin(0, PopoverPadding, 0, 0),
                Grid(new[] { GridSize.Star(1), GridSize.Star(1) }, new[] { GridSize.Auto },
                    new Element[]
                    {
                        Stat(Localized("Chat_ContextUsage_Input", "Input"), inputTokens).Margin(0, 0, 4, 0).Grid(row: 0, column: 0),
                        Stat(Localized("Chat_ContextUsage_Output", "Output"), outputTokens).Grid(row: 0, column: 1),
                    })
                    .Margin(0, 8, 0, 0)
                    .AutomationId("ChatContextUsageLatestRun"),
                Border(Empty()).Height(1).Background(Theme.Ref("ChatStrokeBrush")),
                SectionLabel(Localized("Chat_ContextUsage_Throughput", "Tokens per second")).Margin(0, PopoverPadding, 0, 0),
                TextBlock(ChatUsageFormatter.FormatThroughput(throughput, turnActive, Localized("Chat_Throughput_ValueFormat", "{0} tps · μ {1} · p95 {2}")))
                    .FontSize(12)
                    .TextWrapping(TextWrapping.Wrap)
                    .Foreground(Theme.Ref("ChatTextBrush"))
                    .Margin(0, 8, 0, 0)
                    .ToolTip(Localized(
                        "Chat_Throughput_Tooltip",
                        "Tokens per second: latest model response, mean (μ), and 95th percentile (p95) over recent model calls in this session. ~ marks a live estimate while streaming."))
                    .AutomationId("ChatContextUsageThroughput"),
            })
            .Padding(PopoverPadding)
            .Width(popoverWidth)
            .AutomationId("ChatContextUsagePopup")
            .AutomationName(Localized("Chat_ContextUsage_Title", "Context usage details"));
    }

    /// <summary>
    /// Labels are upper-cased for the current culture and spaced at 80 thousandths of an em.
    /// </summary>
    static TextBlockElement SectionLabel(string text) =>
        TextBlock(text.ToUpper(CultureInfo.CurrentCulture))
            .FontSize(11)
            .FontWeight(FontWeights.Bold)
            .TextWrapping(TextWrapping.Wrap)
            .Foreground(Theme.Ref("ChatSecondaryTextBrush"))
            .Set(label => label.CharacterSpacing = 80);

    static Element Stat(string label, long? value)
    {
        return TextBlock(string.Empty)
            .FontSize(12)
            .TextWrapping(TextWrapping.Wrap)
            .Foreground(Theme.Ref("ChatTextBrush"))
            .Set(text =>
            {
                // The inlines are cleared first, so reapplying Set does not append a second label
                // and value.
                text.Inlines.Clear();
                text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = label + " " });
                text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = value is >= 0 ? ChatUsageFormatter.FormatCompact(value.Value) : "—",
                    FontWeight = FontWeights.SemiBold,
                });
            });
    }

    static string Localized(string key, string fallback)
    {
        var value = LocalizationHelper.GetString(key);
        // The fallback is used when the lookup yields nothing or returns the key itself.
        return !string.IsNullOrEmpty(value) && value != key ? value : fallback;
    }
}
