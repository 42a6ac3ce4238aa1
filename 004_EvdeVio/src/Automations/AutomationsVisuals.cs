/*
 * Builds the shared look of the automations screens: layout constants, icon glyph strings, and
 * small factory methods that return Reactor elements such as buttons, pills, facts, dialog
 * headers, status dots and empty states. Two components, AutomationFact and AutomationRowLabels,
 * store a width measured through OnSizeChanged in state and choose their layout from it on the
 * next render. StatusTone, RunTone and Kind map a job, run or schedule kind to colour and glyph
 * tuples. IsAdvanced decides whether a job holds settings the simple editor cannot show.
 * CloseTransientSurfacesAsync walks a visual tree, hides open command bars and button flyouts, and
 * waits for their Closed events.
 */
using System.Globalization;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Animation;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared.Cron;
using EvdeVio.Presentation;
using Windows.Foundation;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Automations;

internal static class AutomationsVisuals
{
    internal const double Gap = 8;
    internal const double AgendaColumnsMinWidth = 820;
    internal const double SectionGap = 16;
    internal const double PagePadding = 24;
    internal const double EditorHeight = 640;
    internal const double DialogMaxWidth = 560;
    internal const double DialogWindowMargin = 48;
    /// <summary>
    /// Measured width below which AutomationFact stops using two columns and puts the value under
    /// its label.
    /// </summary>
    internal const double DialogFactsStackWidth = 400;
    /// <summary>
    /// Badge diameter in DialogHeader, which pairs it with a corner radius of 18 (half of 36) so
    /// the badge draws as a circle.
    /// </summary>
    internal const double DialogBadgeSize = 36;
    /// <summary>
    /// Fixed width of the label column when an AutomationFact uses its two-column layout.
    /// </summary>
    internal const double DialogFactLabelWidth = 120;
    internal const double ToastMaxWidth = 480;
    /// <summary>
    /// Upper width limit for wrapped body text from Secondary and ErrorText.
    /// </summary>
    internal const double ReadingWidth = 640;
    internal const double CardRadius = 8;
    /// <summary>
    /// A comma-separated font family list, which XAML reads as a primary font followed by a
    /// fallback.
    /// </summary>
    internal const string MonoFont = "Cascadia Mono, Consolas";

    /// <summary>
    /// Each glyph is a single character that draws as an icon only through Glyph, which sets the
    /// symbol font family; in an ordinary text font these strings have no useful rendering.
    /// </summary>
    internal const string GlyphPlay = "\uE768";
    internal const string GlyphPause = "\uE769";
    internal const string GlyphEdit = "\uE70F";
    internal const string GlyphMore = "\uE712";
    internal const string GlyphDelete = "\uE74D";
    internal const string GlyphRefresh = "\uE72C";
    internal const string GlyphAdd = "\uE710";
    internal const string GlyphCalendar = "\uE787";
    internal const string GlyphClock = "\uE823";
    internal const string GlyphChat = "\uE8BD";
    internal const string GlyphSend = "\uE724";
    internal const string GlyphAlert = "\uE7BA";
    internal const string GlyphError = "\uEA39";
    internal const string GlyphOk = "\uE73E";
    internal const string GlyphSkip = "\uE893";
    internal const string GlyphBranch = "\uE8AB";
    internal const string GlyphSearch = "\uE721";
    internal const string GlyphLock = "\uE72E";
    internal const string GlyphEvent = "\uE945";
    internal const string GlyphSparkle = "\uE9D5";
    internal const string GlyphOpenInBrowser = "\uE8A7";
    internal const string GlyphCopy = "\uE8C8";
    internal const string GlyphRepeat = "\uE8EE";
    internal const string GlyphStopwatch = "\uE916";
    internal const string GlyphCommand = "\uE756";

    /// <summary>
    /// Packaged asset URI used by AppIcon whenever high contrast is off.
    /// </summary>
    internal const string AutomationsIcon = "ms-appx:///Assets/SidebarIcons/Cron.svg";

    /// <summary>
    /// Renders an icon character at 16 by default in the secondary text brush. The Raw
    /// accessibility view keeps the character out of the content view, so callers put the readable
    /// name on the surrounding control, as GlyphButton and IconButton do with AutomationName.
    /// </summary>
    internal static TextBlockElement Glyph(string glyph, double size = 16, ThemeRef? brush = null) =>
        Microsoft.UI.Reactor.Factories.TextBlock(glyph)
            .FontFamily(EvdeVio.Helpers.FluentIconCatalog.SymbolThemeFontFamily).FontSize(size).FontWeight(FontWeights.Normal)
            .Foreground(brush ?? Theme.SecondaryText).VAlign(VerticalAlignment.Center)
            .AccessibilityView(AccessibilityView.Raw);

    /// <summary>
    /// Wraps at whole words and is capped at ReadingWidth. Left alignment keeps a short line from
    /// stretching across a wide parent.
    /// </summary>
    internal static TextBlockElement Secondary(string text, double size = 12) =>
        Microsoft.UI.Reactor.Factories.TextBlock(text)
            .FontSize(size).Foreground(Theme.SecondaryText).TextWrapping(TextWrapping.WrapWholeWords)
            .MaxWidth(ReadingWidth).HAlign(HorizontalAlignment.Left);

    /// <summary>
    /// Always one line, trimmed with an ellipsis. The tooltip carries the full text so content cut
    /// off by the trim can still be read.
    /// </summary>
    internal static TextBlockElement SingleLine(string text, double size = 12) =>
        Microsoft.UI.Reactor.Factories.TextBlock(text)
            .FontSize(size).TextWrapping(TextWrapping.NoWrap).MaxLines(1)
            .TextTrimming(TextTrimming.CharacterEllipsis).ToolTip(text);

    /// <summary>A button with a Fluent glyph and a text label; the accent variant uses the accent style.</summary>
    internal static Element GlyphButton(string glyph, string label, Action onClick, string automationId,
        bool enabled = true, bool accent = false)
    {
        // On the accent variant the glyph uses the on-accent text brush, so it stays readable
        // against the accent fill. The automation id is also used as the element key, so sibling
        // buttons need different ids.
        var button = Microsoft.UI.Reactor.Factories.Button(
                Microsoft.UI.Reactor.Factories.HStack(8,
                    Glyph(glyph, 14, accent ? Theme.Ref("TextOnAccentFillColorPrimaryBrush") : Theme.PrimaryText),
                    Microsoft.UI.Reactor.Factories.TextBlock(label).TextWrapping(TextWrapping.NoWrap)),
                onClick)
            .IsEnabled(enabled).AutomationId(automationId).AutomationName(label)
            .WithKey(automationId);
        // Only the accent variant gets a named style; other buttons keep the default button style.
        return accent ? button.ApplyStyle("AccentButtonStyle") : button;
    }

    /// <summary>A borderless icon-only button: a glyph with a tooltip carrying the label.</summary>
    internal static Element IconButton(string glyph, string label, Action onClick, string automationId,
        bool enabled = true) =>
        Microsoft.UI.Reactor.Factories.Button(Glyph(glyph, 14, Theme.PrimaryText), onClick)
            .IsEnabled(enabled).ApplyStyle("SubtleButtonStyle")
            .AutomationId(automationId).AutomationName(label).ToolTip(label)
            .WithKey(automationId);

    /// <summary>Opens the chat of a run's session through the host's OpenChat command.</summary>
    internal static Element ChatButton(AutomationsHost host, string sessionKey, string title, string id) =>
        IconButton(GlyphChat, host.Text["Runs_OpenChat"], () => host.OpenChat(sessionKey), id)
            .AutomationName(host.Text.Format("Redesign_OpenChatFor", title));

    /// <summary>
    /// GetNextTextElement takes the first whole text element, so a surrogate pair or
    /// base-plus-combining sequence is never split. An empty agent name gives an empty initial. A
    /// 32×32 size with a radius of 16 gives a circle, and the full agent name becomes the
    /// accessible name.
    /// </summary>
    internal static Element AgentAvatar(string agent) =>
        Microsoft.UI.Reactor.Factories.Border(
                Microsoft.UI.Reactor.Factories.TextBlock(StringInfo.GetNextTextElement(agent).ToUpper(CultureInfo.CurrentCulture))
                    .FontSize(14).FontWeight(FontWeights.SemiBold).Foreground(Theme.AccentText).Center())
            .Size(32, 32).CornerRadius(16).Background(Theme.SystemAttentionBackground)
            .AutomationName(agent);

    /// <summary>A dialog header: a tinted badge and the title.</summary>
    internal static Element DialogHeader(string glyph, string title, bool destructive, string titleId)
    {
        // The badge sits in an Auto column and the title fills the star column. Top alignment
        // keeps the badge beside the first line when a long title wraps. SectionGap (16) is reused
        // as the glyph size, and destructive dialogs switch both the badge colours to the critical
        // pair.
        return Factories.Grid(columns: [GridSize.Auto, GridSize.Star(1)], rows: [GridSize.Auto],
                children:
                [
                    Factories.Border(Glyph(glyph, SectionGap, destructive ? Theme.SystemCritical : Theme.AccentText).Center())
                        .Size(DialogBadgeSize, DialogBadgeSize).CornerRadius(18)
                        .Background(destructive ? Theme.SystemCriticalBackground : Theme.SystemAttentionBackground)
                        .Margin(0, 0, 12, 0).VAlign(VerticalAlignment.Top).Grid(0, 0),
                    Factories.TextBlock(title).FontSize(20).FontWeight(FontWeights.SemiBold)
                        .TextWrapping(TextWrapping.Wrap).VAlign(VerticalAlignment.Center)
                        .AutomationId(titleId).Grid(0, 1),
                ]);
    }

    /// <summary>Whether a job carries settings the simple editor hides. Detecting these is what prevents
    /// a simple edit from silently rewriting jobs this tray does not author.</summary>
    internal static bool IsAdvanced(CronJob job)
    {
        // A schedule counts as advanced when it is web-managed, or when it is a Cron schedule
        // whose expression does not parse into the Workdays, Weekends or Daily pattern. The `is
        // not { … }` test is also true when TryParse returns null, so an unparseable expression
        // counts as advanced. Every, At and Event schedules are never advanced for schedule
        // reasons alone. For example, a Cron expression that parses as Daily falls through to the
        // payload and trigger check.
        if (job.Schedule.IsWebManaged
            || (job.Schedule.Kind == CronScheduleKind.Cron
                && CronCalendar.TryParse(job.Schedule.Expr) is not
                    { Pattern: CronCalendarPattern.Workdays or CronCalendarPattern.Weekends or CronCalendarPattern.Daily }))
        {
            return true;
        }

        // A schedule the simple editor can show still makes the job advanced if the payload is
        // read-only or the job has a trigger.
        return job.Payload.IsReadOnly || job.HasTrigger;
    }

    /// <summary>
    /// A card-filled, card-outlined border with the shared card corner radius.
    /// </summary>
    internal static BorderElement Surface(Element child, double padding = 16) =>
        Microsoft.UI.Reactor.Factories.Border(child).Padding(padding)
            .CornerRadius(CardRadius).Background(Theme.CardBackground)
            .BorderBrush(Theme.CardStroke).BorderThickness(1);

    /// <summary>
    /// A null, empty or whitespace value returns Empty, so a blank fact takes no row. Any other
    /// value mounts an AutomationFact component.
    /// </summary>
    internal static Element Fact(string label, string value, string automationId) =>
        string.IsNullOrWhiteSpace(value)
            ? Microsoft.UI.Reactor.Factories.Empty()
            : Microsoft.UI.Reactor.Factories.Component<AutomationFact, AutomationFactProps>(new AutomationFactProps(label, value, automationId));

    /// <summary>A label/value pair that lays out as a two-column row when both fit and stacks the value
    /// beneath its label when the dialog is narrowed. Driven by its own measured width, which keeps it
    /// correct inside any host surface rather than reacting to the whole window.</summary>
    internal sealed record AutomationFactProps(string Label, string Value, string Id);

    /// <summary>
    /// Starts in the two-column layout and switches after the first size report. A measured width
    /// of 380 sets stacked, giving one star column with the value in row 1. A width of exactly 400
    /// keeps two columns, because the test is strictly less than.
    /// </summary>
    internal sealed class AutomationFact : Component<AutomationFactProps>
    {
        public override Element Render()
        {
            // Initial false means the first render always uses the label column of
            // DialogFactLabelWidth before any size is known.
            var (stacked, setStacked) = UseState(false);

            // Stacked mode drops the fixed label column and adds a second auto row for the value.
            GridSize[] columns = stacked ? [GridSize.Star(1)] : [GridSize.Px(DialogFactLabelWidth), GridSize.Star(1)];
            GridSize[] rows = stacked ? [GridSize.Auto, GridSize.Auto] : [GridSize.Auto];

            // The label is always at row 0, column 0. Only the value moves: to (1, 0) when
            // stacked, otherwise to (0, 1). The value stays selectable so it can be copied.
            Element[] children =
            [
                Secondary(Props.Label, 13).Grid(0, 0),
                Microsoft.UI.Reactor.Factories.TextBlock(Props.Value).FontSize(13)
                    .TextWrapping(TextWrapping.WrapWholeWords).IsTextSelectionEnabled(true)
                    .AutomationId(Props.Id).Grid(stacked ? 1 : 0, stacked ? 0 : 1),
            ];

            // The grid's own new width decides the layout, and a change in stacked causes a
            // re-render with the other grid shape.
            return Microsoft.UI.Reactor.Factories.Grid(columns, rows, children)
                .OnSizeChanged((_, args) => setStacked(args.NewSize.Width < DialogFactsStackWidth));
        }
    }

    /// <summary>A capsule label with an optional glyph.</summary>
    internal static Element Pill(string text, ThemeRef foreground, ThemeRef background, string? glyph = null) =>
        Microsoft.UI.Reactor.Factories.Border(
                Microsoft.UI.Reactor.Factories.HStack(4,
                    glyph is null ? Microsoft.UI.Reactor.Factories.Empty() : Glyph(glyph, 11, foreground),
                    Microsoft.UI.Reactor.Factories.TextBlock(text)
                        .FontSize(12).FontWeight(FontWeights.SemiBold).Foreground(foreground)
                        .TextWrapping(TextWrapping.NoWrap)))
            .Padding(8, 2).CornerRadius(10).Background(background)
            .HAlign(HorizontalAlignment.Left).VAlign(VerticalAlignment.Center);

    /// <summary>The colours and glyph that express a job's current status.</summary>
    internal static (ThemeRef Foreground, ThemeRef Background, string Glyph) StatusTone(CronJob job, bool running) =>
        running || job.IsRunning ? (Theme.AccentText, Theme.SystemAttentionBackground, GlyphPlay)
        : job.IsAutoDisabled ? (Theme.SystemCritical, Theme.SystemCriticalBackground, GlyphLock)
        : job.IsFailing ? (Theme.SystemCritical, Theme.SystemCriticalBackground, GlyphError)
        : job.IsCompletedOneShot ? (Theme.SystemSuccess, Theme.SystemSuccessBackground, GlyphOk)
        : job.Enabled ? (Theme.SystemSuccess, Theme.SystemSuccessBackground, GlyphOk)
        : (Theme.SecondaryText, Theme.SystemNeutralBackground, GlyphPause);

    /// <summary>
    /// Matches exact, case-sensitive strings. Any other value, including null or a different casing
    /// such as "OK", falls to the secondary text brush with the clock glyph.
    /// </summary>
    internal static (ThemeRef Foreground, string Glyph) RunTone(string status) => status switch
    {
        "ok" => (Theme.SystemSuccess, GlyphOk),
        "error" => (Theme.SystemCritical, GlyphError),
        "skipped" => (Theme.SystemCaution, GlyphSkip),
        _ => (Theme.SecondaryText, GlyphClock),
    };

    /// <summary>
    /// Only null or empty text returns Empty; whitespace-only text still renders. The polite live
    /// region lets screen readers announce new error text without interrupting current speech.
    /// </summary>
    internal static Element ErrorText(string text, string automationId) =>
        string.IsNullOrEmpty(text) ? Microsoft.UI.Reactor.Factories.Empty()
            : Microsoft.UI.Reactor.Factories.TextBlock(text).FontSize(12).Foreground(Theme.SystemCritical)
                .TextWrapping(TextWrapping.WrapWholeWords).MaxWidth(ReadingWidth)
                .AutomationId(automationId).LiveRegion(AutomationLiveSetting.Polite);

    /// <summary>A centred empty state — an accent-tinted emblem, a title, one line of guidance, and optional
    /// actions.</summary>
    internal static Element Hero(string glyph, string title, string body, string automationId,
        params Element[] actions) =>
        Microsoft.UI.Reactor.Factories.VStack(12,
                Microsoft.UI.Reactor.Factories.Border(
                        Glyph(glyph, 28, Theme.AccentText).Center())
                    .Size(72, 72).CornerRadius(PagePadding)
                    .Background(Theme.Ref("AutomationsHeroBrush"))
                    .BorderBrush(Theme.Ref("AutomationsHeroStrokeBrush")).BorderThickness(1)
                    .HAlign(HorizontalAlignment.Center),
                Microsoft.UI.Reactor.Factories.TextBlock(title).FontSize(20).FontWeight(FontWeights.SemiBold)
                    .TextAlignment(TextAlignment.Center).TextWrapping(TextWrapping.Wrap)
                    .HAlign(HorizontalAlignment.Center),
                Secondary(body, 14).TextAlignment(TextAlignment.Center).MaxWidth(440)
                    .HAlign(HorizontalAlignment.Center),
                Microsoft.UI.Reactor.Factories.HStack(8, actions).HAlign(HorizontalAlignment.Center).Margin(0, 4, 0, 0))
            .HAlign(HorizontalAlignment.Center).MaxWidth(DialogMaxWidth).AutomationId(automationId);

    /// <summary>
    /// Foreground brush, fill brush and glyph for one schedule kind. Kind fills this from theme
    /// resource keys, and any kind other than Every, At, Cron or Event gets the Other brushes with
    /// the command glyph.
    /// </summary>
    internal readonly record struct KindTone(ThemeRef Brush, ThemeRef Fill, string Glyph);

    /// <summary>The colours and glyph of a schedule kind, beside <see cref="StatusTone"/>.</summary>
    internal static KindTone Kind(CronScheduleKind kind) => kind switch
    {
        CronScheduleKind.Every => new(Theme.Ref("AutomationsKindEveryBrush"), Theme.Ref("AutomationsKindEveryFillBrush"), GlyphRepeat),
        CronScheduleKind.At => new(Theme.Ref("AutomationsKindAtBrush"), Theme.Ref("AutomationsKindAtFillBrush"), GlyphStopwatch),
        CronScheduleKind.Cron => new(Theme.Ref("AutomationsKindCronBrush"), Theme.Ref("AutomationsKindCronFillBrush"), GlyphCalendar),
        CronScheduleKind.Event => new(Theme.Ref("AutomationsKindEventBrush"), Theme.Ref("AutomationsKindEventFillBrush"), GlyphEvent),
        _ => new(Theme.Ref("AutomationsKindOtherBrush"), Theme.Ref("AutomationsKindOtherFillBrush"), GlyphCommand),
    };

    /// <summary>
    /// Radius size/2 makes a circle. The 2-pixel ring in the card background brush separates the
    /// dot from what lies behind it. The dot is hidden from the accessibility tree, so the status
    /// must also be given elsewhere in text.
    /// </summary>
    internal static Element StatusDot(ThemeRef brush, double size = 12) =>
        Microsoft.UI.Reactor.Factories.Border(Microsoft.UI.Reactor.Factories.Empty()).Size(size, size).CornerRadius(size / 2)
            .Background(brush).BorderBrush(Theme.CardBackground).BorderThickness(2)
            .AccessibilityView(AccessibilityView.Raw);

    /// <summary>
    /// Lays a halo 2.2 times the dot size under a solid dot. For size 10, the halo is 22×22 with
    /// radius 11 and the inner dot is 10×10 with radius 5.
    /// </summary>
    internal static Element BreathingDot(ThemeRef brush, bool animate, double size = 10)
    {
        // When animate is false the halo's opacity is 0, so only the solid dot shows.
        Element dot = Microsoft.UI.Reactor.Factories.Border(Microsoft.UI.Reactor.Factories.Empty())
            .Size(size * 2.2, size * 2.2).CornerRadius(size * 1.1)
            .Background(brush).Opacity(animate ? 0.22 : 0)
            .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center);

        if (animate)
        {
            // A 2400 ms loop fades the halo from 0.05 to 0.32 at the midpoint and back to 0.05,
            // easing both halves. Because start and end opacity match, each cycle joins the next
            // without a jump.
            dot = dot.Keyframes("breathe", true, kf => kf
                .Duration(2400).Loop()
                .At(0, opacity: 0.05f).At(0.5f, opacity: 0.32f, easing: Easing.EaseInOut).At(1, opacity: 0.05f, easing: Easing.EaseInOut));
        }

        // A single cell sized to the halo, with both borders centred, keeps the dot centred over
        // the halo. The whole group is hidden from the accessibility tree.
        return Microsoft.UI.Reactor.Factories.Grid(
                columns: [GridSize.Px(size * 2.2)], rows: [GridSize.Px(size * 2.2)],
                children:
                [
                    dot,
                    Microsoft.UI.Reactor.Factories.Border(Microsoft.UI.Reactor.Factories.Empty())
                        .Size(size, size).CornerRadius(size / 2).Background(brush)
                        .HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Center),
                ])
            .AccessibilityView(AccessibilityView.Raw);
    }

    /// <summary>
    /// In high contrast the calendar glyph is drawn at 80% of size in the primary text brush, which
    /// follows the theme brushes. Otherwise the packaged image is shown at full size and hidden
    /// from assistive technology.
    /// </summary>
    internal static Element AppIcon(bool highContrast, double size) =>
        highContrast
            ? Glyph(GlyphCalendar, size * 0.8, Theme.PrimaryText)
            : Microsoft.UI.Reactor.Factories.Image(AutomationsIcon).Size(size, size).AccessibilityHidden();

    /// <summary>
    /// Title with a status badge on one row, with the subtitle beneath and an optional tag
    /// that shows only when it fits beside the subtitle.
    /// </summary>
    internal sealed record AutomationRowLabelsProps(string Title, string Subtitle, string Tag, string JobId, bool IsFailing, bool IsAutoDisabled, string FailureReason, int? ConsecutiveErrors, AutomationsText Text, bool ReduceMotion);

    /// <summary>
    /// Stores the row's measured width in state. On the first render the width is 0, so the tag
    /// stays hidden until a size report arrives.
    /// </summary>
    internal sealed class AutomationRowLabels : Component<AutomationRowLabelsProps>
    {
        public override Element Render()
        {
            var (width, setWidth) = UseState(0.0);

            // The tag shows only when Tag is non-null and the subtitle width plus the bold tag
            // width plus PagePadding (24) fits the row. For example, a subtitle of 180, a tag of
            // 60 and a row of 250 need 264, so the tag is hidden. The 24 is the only allowance
            // beyond the two text widths.
            Element tag = Props.Tag is { } t
                && MeasureText(Props.Subtitle) + MeasureText(t, bold: true) + PagePadding <= width
                    ? AutomationsVisuals.Pill(t, Theme.SecondaryText, Theme.SystemNeutralBackground).Margin(8, 4, 0, 0)
                    : Microsoft.UI.Reactor.Factories.Empty();

            // Joins the failure streak text, the failure reason and the scheduler-stopped text
            // with spaces, skipping null or blank parts. With 3 errors, a reason of "timeout" and
            // no auto-disable, the result is the formatted streak text followed by "timeout".
            var trigger = string.Join(" ", new[]
            {
                Props.ConsecutiveErrors is { } errors ? Props.Text.Format("Redesign_FailureStreak", errors) : null,
                Props.FailureReason,
                Props.IsAutoDisabled ? Props.Text["Review_SchedulerStopped"] : null,
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

            // Auto-disabled takes precedence over failing. Both badges use the same key prefix
            // with the job id and the same automation id, and a healthy job gets no badge.
            Element status = Props.IsAutoDisabled
                ? EvdeVio.Presentation.PageHero.AttentionBadge(
                    "AutomationAttentionBadge:" + Props.JobId, Props.Text["Scheduler_Off"], trigger,
                    GlyphLock, EvdeVio.Presentation.PageHeroTone.Critical,
                    Props.ReduceMotion, "AutomationRowStatusBadge")
                : Props.IsFailing
                    ? EvdeVio.Presentation.PageHero.AttentionBadge(
                        "AutomationAttentionBadge:" + Props.JobId, Props.Text["State_Failing"], trigger,
                        GlyphError, EvdeVio.Presentation.PageHeroTone.Critical,
                        Props.ReduceMotion, "AutomationRowStatusBadge")
                    : Microsoft.UI.Reactor.Factories.Empty();

            // Row 0 holds the trimmed title with the badge, spanning both columns. Row 1 puts the
            // subtitle in the star column and the tag in the auto column. The size handler sits on
            // the outer wrapped element, so width tracks the whole row.
            return EvdeVio.Presentation.PageHero.WithMotion(Microsoft.UI.Reactor.Factories.Grid(
                    columns: [GridSize.Star(1), GridSize.Auto],
                    rows: [GridSize.Auto, GridSize.Auto],
                    children:
                    [
                        Microsoft.UI.Reactor.Factories.Grid(
                                columns: [GridSize.Star(1), GridSize.Auto],
                                rows: [GridSize.Auto],
                                children:
                                [
                                    AutomationsVisuals.SingleLine(Props.Title, 14).FontWeight(FontWeights.SemiBold)
                                        .AutomationId("CronJobTitle:" + Props.JobId).Grid(0, 0),
                                    status.VAlign(VerticalAlignment.Center).Grid(0, 1),
                                ])
                            .Grid(0, 0, columnSpan: 2),
                        AutomationsVisuals.SingleLine(Props.Subtitle).Foreground(Theme.SecondaryText).Margin(0, 4, 0, 0)
                            .Grid(1, 0),
                        tag.Grid(1, 1),
                    ]),
                    Props.ReduceMotion, false)
                .OnSizeChanged((_, args) => setWidth(args.NewSize.Width));
        }

        /// <summary>
        /// Creates a throwaway XAML TextBlock at font size 12 and measures it with unbounded space,
        /// so DesiredSize.Width is the natural single-line width. Because it creates a XAML
        /// element, it must run on the UI thread. Render calls it up to twice on every render.
        /// </summary>
        internal static double MeasureText(string text, bool bold = false)
        {
            var block = new Microsoft.UI.Xaml.Controls.TextBlock { Text = text, FontSize = 12 };
            block.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
            block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return block.DesiredSize.Width;
        }
    }

    /// <summary>
    /// Closes every open command bar and button flyout in the visual tree and waits until each
    /// has raised its Closed event.
    /// </summary>
    internal static async System.Threading.Tasks.Task CloseTransientSurfacesAsync(DependencyObject root)
    {
        // Close fills this list synchronously before the await. If nothing is open, the list stays
        // empty and WhenAll completes at once.
        var closed = new System.Collections.Generic.List<System.Threading.Tasks.Task>();
        Close(root);
        await System.Threading.Tasks.Task.WhenAll(closed);

        // Depth-first over every descendant, including descendants of surfaces that were just
        // closed. A button's flyout is reached through its Flyout property rather than through the
        // tree walk.
        void Close(DependencyObject node)
        {
            if (node is CommandBar bar && bar.IsOpen)
            {
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside the Closed event handler when TrySetResult is called.
                var completion = new System.Threading.Tasks.TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler<object> handler = null!;
                // The null! declaration lets the lambda refer to itself so it can unsubscribe. It
                // detaches on the first Closed event, so a later reopen and close does not touch
                // the finished completion.
                handler = (_, _) => { bar.Closed -= handler; completion.TrySetResult(); };
                // The handler is subscribed before closing, so a Closed event raised during the
                // close call is not missed.
                bar.Closed += handler;
                closed.Add(completion.Task);
                bar.IsOpen = false;
            }

            // Only a Button with a non-null, open Flyout matches; other flyout hosts are not
            // hidden here.
            if (node is Button { Flyout: { } flyout } && flyout.IsOpen)
            {
                var completion = new System.Threading.Tasks.TaskCompletionSource(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
                EventHandler<object> handler = null!;
                handler = (_, _) => { flyout.Closed -= handler; completion.TrySetResult(); };
                flyout.Closed += handler;
                closed.Add(completion.Task);
                flyout.Hide();
            }

            // Recurses into every child, whether or not this node was closed.
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
            {
                Close(VisualTreeHelper.GetChild(node, i));
            }
        }
    }
}
