/*
 * Builds the feedback around a usage export: a modal dialog when the export is blocked, and a
 * toast at the bottom of the page that reports a saved file or an error. The dialog appears only
 * while the page state holds an export block. The dialog component and its body share one
 * reference object that holds the live ContentDialog, the user's choice and an Opened event. The
 * body measures the available width from viewport changes and from that event, writes the clamped
 * width into the dialog's resources, and lays out its facts and buttons to fit. A button press
 * records the choice before hiding the dialog, so the dialog's OnClosed handler can pass it to the
 * controller.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using static Microsoft.UI.Reactor.Factories;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Presentation.Usage;

namespace EvdeVio.Pages.Usage;

internal static class UsageExportFeedback
{
    public static Element? Dialog(UsagePageState state, UsagePageController controller, UsageViewport viewport)
    {
        // A null block yields no element, so the dialog is mounted only while the page state
        // carries a block.
        UsageExportBlock block = state.ExportBlock;
        return block == null ? null
            : Component<UsageExportDialog, UsageExportDialogModel>(new UsageExportDialogModel(block, controller, viewport));
    }

    /// <summary>
    /// The export result over the page's bottom edge; a saved file offers its folder. The
    /// controller dismisses the notice after its timeout.
    /// </summary>
    public static Element? Toast(UsagePageState state, UsagePageProps props)
    {
        // With no notice there is no toast at all.
        if (state.ExportNotice is not { } notice) return null;
        // When the notice has no folder, both the action button text and its handler are null, so
        // the notice shows no button. Closing the bar clears the notice through the controller.
        return (InfoBar(null, Message(notice)) with
            {
                Severity = notice.Succeeded ? InfoBarSeverity.Success : InfoBarSeverity.Error,
                IsOpen = true,
                ActionButtonContent = notice.Folder is null ? null : UsageUi.S("SessionsHub_OpenFolder"),
                OnActionButtonClick = notice.Folder is not { } folder ? null : () => _ = props.OpenExportFolder(folder),
                OnClosed = () => props.Controller.SetExportNotice(null),
            })
            .MaxWidth(520).HAlign(HorizontalAlignment.Center).VAlign(VerticalAlignment.Bottom).Margin(16)
            .AutomationId("UsageExportToast");
    }

    /// <summary>
    /// A mutable holder kept across renders by UseRef, so the body's buttons, the effect cleanup
    /// and the dialog's OnClosed all see the same dialog and the same choice.
    /// </summary>
    internal sealed class UsageExportDialogReference
    {
        public ContentDialog? Dialog { get; set; }
        /// <summary>
        /// Stays null unless a body button sets it. OnClosed treats anything but true, null
        /// included, as false.
        /// </summary>
        public bool? Daily { get; set; }
        public event Action? Opened;

        public void NotifyOpened() => Opened?.Invoke();

        /// <summary>
        /// Runs as the render effect's cleanup. It hides any dialog still shown and drops the
        /// stored instance.
        /// </summary>
        public void Dispose()
        {
            Dialog?.Hide();
            Dialog = null;
        }

        public void Close(bool daily)
        {
            // Set before Hide, so the OnClosed handler that runs after hiding can read the choice.
            Daily = daily;
            Dialog?.Hide();
        }
    }

    internal sealed record UsageExportDialogModel(
        UsageExportBlock Block,
        UsagePageController Controller,
        UsageViewport Viewport);

    internal sealed class UsageExportDialog : Component<UsageExportDialogModel>
    {
        public override Element Render()
        {
            // UseRef returns the same holder on every render. Because the effect depends only on
            // that holder, Dispose runs as cleanup when the component is torn down.
            UsageExportDialogReference reference = UseRef(new UsageExportDialogReference()).Current;
            UseEffect(() => reference.Dispose, reference);
            // The title and button texts passed here are empty. The visible title and the action
            // buttons are drawn by the body component instead.
            return (ContentDialog("",
                    Component<UsageExportDialogBody, UsageExportDialogProps>(new UsageExportDialogProps(
                        Props.Block,
                        Props.Viewport,
                        reference)),
                    "") with
                {
                    IsOpen = true,
                    DefaultButton = ContentDialogButton.None,
                    OnOpened = reference.NotifyOpened,
                    OnClosed = _ => Props.Controller.CompleteExportAlternative(reference.Daily == true)
                })
                .Set(dialog => reference.Dialog = dialog)
                .AutomationName(UsageUi.S("Usage_Export_BlockedTitle"));
        }
    }

    internal sealed record UsageExportDialogProps(
        UsageExportBlock Block,
        UsageViewport Viewport,
        UsageExportDialogReference Reference);

    internal sealed class UsageExportDialogBody : Component<UsageExportDialogProps>
    {
        public override Element Render()
        {
            // Viewport width sets the narrow tier. Dialog width is the XamlRoot width, or the
            // viewport width when no dialog or XamlRoot is available yet.
            var (size, setSize) = UseState((
                Viewport: Props.Viewport.Width,
                Dialog: Props.Viewport.Width));
            // Refresh runs at once and again on each viewport change and each dialog open. The
            // open event lets it re-measure after the initial fallback.
            UseEffect(() =>
            {
                void Refresh()
                {
                    ContentDialog? dialog = Props.Reference.Dialog;
                    setSize((Props.Viewport.Width,
                        dialog?.XamlRoot?.Size.Width
                        ?? Props.Viewport.Width));
                }
                Props.Viewport.Changed += Refresh;
                Props.Reference.Opened += Refresh;
                Refresh();
                // Unsubscribing keeps a replaced viewport, or a torn-down body, from calling
                // setSize.
                return () =>
                {
                    Props.Viewport.Changed -= Refresh;
                    Props.Reference.Opened -= Refresh;
                };
            }, Props.Viewport);

            // The width is capped at DialogMaxWidth and otherwise leaves DialogWindowInset free
            // inside the root. For example, a root 600 wide gives min(DialogMaxWidth, 600 −
            // DialogWindowInset).
            double dialogWidth = Math.Min(UsagePageLayout.DialogMaxWidth, size.Dialog - UsagePageLayout.DialogWindowInset);
            UseEffect(() =>
            {
                ContentDialog? dialog = Props.Reference.Dialog;
                if (dialog == null) return;
                // Setting the max width resource and zeroing the min width lets the dialog follow
                // dialogWidth, even below its default minimum. The effect reruns whenever
                // dialogWidth changes.
                dialog.Resources["ContentDialogMaxWidth"] = dialogWidth;
                dialog.Resources["ContentDialogMinWidth"] = 0.0;
            }, dialogWidth);

            // Content is 48 narrower than the dialog and floored at 0, so a dialogWidth of 448
            // gives 400. Narrow is judged from the viewport width, not the dialog width.
            return DialogBody(
                Props.Block,
                Math.Max(0, dialogWidth - 48),
                PageResponsiveLayout.TierFor(size.Viewport) == PageWidthTier.Narrow,
                Props.Reference.Close);
        }
    }

    internal static Element DialogBody(
        UsageExportBlock block,
        double width,
        bool narrow,
        Action<bool> close)
    {
        // With a known total, the format takes loaded and total counts. With a null total, the
        // unknown format takes only the loaded count.
        int? total = block.Coverage.Total;
        string coverage = total is int count
            ? UsageUi.F("Usage_Export_CoverageFormat", UsageUi.Count(block.Coverage.Loaded), UsageUi.Count(count))
            : UsageUi.F("Usage_Export_CoverageUnknownFormat", UsageUi.Count(block.Coverage.Loaded));
        // A decorative caution badge hidden from accessibility tools. The title text beside it
        // carries the meaning.
        var icon = Border(
                    TextBlock("\uE7BA")
                        .FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
                        .FontSize(18)
                        .Foreground(UsageUi.Caution)
                        .HAlign(HorizontalAlignment.Center)
                        .VAlign(VerticalAlignment.Center)
                        .AccessibilityHidden())
                    .Size(36, 36)
                    .CornerRadius(18)
                    .Background(UsageUi.CautionTint);
        // In narrow mode the two buttons stack in one column, with 8 of space above the second.
        // Otherwise they split two equal columns with a gap of 4 on each side. True means take the
        // daily alternative; false means just close.
        return VStack(16,
            Grid([GridSize.Auto, GridSize.Star(1)], [GridSize.Auto],
                icon.Grid(row: 0, column: 0).Margin(0, 0, 12, 0),
                TextBlock(UsageUi.S("Usage_Export_BlockedTitle"))
                    .AutomationId("UsageExportBlockedTitle")
                    .FontSize(20).FontWeight(FontWeights.SemiBold).VAlign(VerticalAlignment.Center)
                    .TextWrapping(TextWrapping.WrapWholeWords)
                    .Grid(row: 0, column: 1)),
            TextBlock(UsageUi.S("Usage_Export_BlockedMessage")).TextWrapping(TextWrapping.WrapWholeWords),
            VStack(10,
                Fact(UsageUi.S("Usage_Filter_Range"), RangeFact(block.Filters), width),
                Fact(UsageUi.S("Usage_Sessions_Title"), coverage, width)),
            Border(null)
                .Height(1)
                .Background(UsageUi.CardStroke),
            Grid(
                narrow ? [GridSize.Star(1)] : [GridSize.Star(1), GridSize.Star(1)],
                narrow ? [GridSize.Auto, GridSize.Auto] : [GridSize.Auto],
                Button(TextBlock(UsageUi.S("Usage_Export_DailyAlternative")).TextWrapping(TextWrapping.NoWrap),
                    () => close(true))
                    .AccentButton()
                    .HorizontalContentAlignment(HorizontalAlignment.Center)
                    .HAlign(HorizontalAlignment.Stretch)
                    .AutomationName(UsageUi.S("Usage_Export_DailyAlternative"))
                    .AutomationId("UsageExportDialogPrimary")
                    .Margin(0, 0, narrow ? 0 : 4, 0)
                    .Grid(row: 0, column: 0),
                Button(TextBlock(UsageUi.S("Usage_Export_Close")).TextWrapping(TextWrapping.NoWrap),
                    () => close(false))
                    .HorizontalContentAlignment(HorizontalAlignment.Center)
                    .HAlign(HorizontalAlignment.Stretch)
                    .AutomationName(UsageUi.S("Usage_Export_Close"))
                    .AutomationId("UsageExportDialogClose")
                    .Margin(narrow ? 0 : 4, narrow ? 8 : 0, 0, 0)
                    .Grid(row: narrow ? 1 : 0, column: narrow ? 0 : 1))
                .AutomationId("UsageExportDialogActions"))
            .Width(width)
            .AutomationId("UsageExportBlockedContent");
    }

    private static Element Fact(string label, string value, double width)
    {
        // Below FactStackWidth, the label sits above its value. At that width or more, the label
        // gets a fixed 120‑pixel column and the value takes the rest.
        bool stacked = width < UsagePageLayout.FactStackWidth;
        return Grid(stacked ? [GridSize.Star(1)] : [GridSize.Px(120), GridSize.Star(1)],
            stacked ? [GridSize.Auto, GridSize.Auto] : [GridSize.Auto],
            TextBlock(label).FontSize(12).Foreground(UsageUi.SecondaryText).Grid(row: 0, column: 0),
            TextBlock(value).FontSize(12).TextWrapping(TextWrapping.WrapWholeWords)
                .Margin(0, stacked ? 4 : 0, 0, 0)
                .Grid(row: stacked ? 1 : 0, column: stacked ? 0 : 1));
    }

    /// <summary>
    /// The three named presets map to fixed strings. Any other preset shows start and end dates.
    /// Each date drops its year (DayLabel) when it falls in the current year and keeps it
    /// (FullDate) otherwise, so a range crossing into this year shows the year only on its start.
    /// </summary>
    private static string RangeFact(UsageFilters filters) => filters.Preset switch
    {
        UsagePreset.Today => UsageUi.S("Usage_Preset_Today"),
        UsagePreset.Last7Days => UsageUi.S("Usage_Export_Range7d"),
        UsagePreset.Last30Days => UsageUi.S("Usage_Export_Range30d"),
        _ => UsageUi.F("Usage_RangeFormat",
            filters.Start.Year == DateTime.Today.Year ? UsageFormat.DayLabel(filters.Start, UsageUi.Culture) : UsageFormat.FullDate(filters.Start, UsageUi.Culture),
            filters.End.Year == DateTime.Today.Year ? UsageFormat.DayLabel(filters.End, UsageUi.Culture) : UsageFormat.FullDate(filters.End, UsageUi.Culture))
    };

    /// <summary>
    /// On error, the resource key is built from the enum value's name, so each UsageExportError
    /// value needs a matching string. Without an error, the saved message uses the file name, or an
    /// empty string when it is null.
    /// </summary>
    public static string Message(UsageExportNotice notice)
        => notice.Error is UsageExportError error
            ? UsageUi.S("Usage_Export_Error_" + error)
            : UsageUi.F("Usage_Export_SavedFormat", notice.FileName ?? "");
}
