/*
 * Renders the page's modal dialogs for adding a system, renaming a node and forgetting a node,
 * plus small layout helpers used elsewhere in the view. Dialog turns the current dialog record
 * into an open ContentDialog element, sends rename and forget through the page actions, and writes
 * the busy, error or closed state back through setDialog. Once the native control exists,
 * ConfigureDialog and ConfigureDialogSizing attach handlers that fit it to the window width,
 * restack the footer buttons when narrow, rearrange the forget facts grid and place initial focus
 * once. The dialog's Tag marks that focus has been placed, and the footer grid's Tag records its
 * current stacking.
 */
using System.Globalization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Reactor.Core;
using SelvaVia.Shared;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using R = Microsoft.UI.Reactor;
using RC = Microsoft.UI.Reactor.Core;

namespace EvdeVio.Systems;

internal sealed partial class SystemsPageView
{
    /// <summary>
    /// Builds the element for the current dialog record, or an empty element when there is none,
    /// when the type is unrecognised, or while a submission is running. currentEpoch and
    /// currentDialog are read again after the asynchronous work finishes, so they must return live
    /// values rather than values captured at render time.
    /// </summary>
    private static RC.Element Dialog(
        SystemsDialog? dialog,
        Action<SystemsDialog?> setDialog,
        SystemsPageActions actions,
        Func<int> currentEpoch,
        Func<SystemsDialog?> currentDialog,
        Action<string> feedback)
    {
        if (dialog is null) return R.Factories.Empty();

        // Captured once per render, so the last-seen age in the forget dialog is as of this
        // render.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The message of the last failed submission, shown under the dialog's fields.
        RC.Element Feedback() => dialog.Error is { Length: > 0 } error
            ? R.ElementExtensions.AutomationId(R.Factories.TextBlock(error), "SystemsDialogError")
            : R.Factories.Empty();
        // The primary button submits: Rename and Forget leave the tree while busy and come back with
        // the gateway's error, or close with the result announced; an answer for a dialog no longer
        // current, or from an earlier connection, is dropped. Add System's primary opens the
        // connection page.
        void Closed(ContentDialogResult result)
        {
            var primary = result == ContentDialogResult.Primary;
            if (primary && dialog is AddSystemDialog) actions.Navigate("connection");
            // Rename sends the trimmed text, or an empty string when the box has no value. The
            // task's string is the error message, and null means success.
            Task<string>? work = !primary ? null : dialog switch
            {
                RenameNodeDialog rename => actions.RenameNode(rename.Node, rename.Text.Value?.Trim() ?? ""),
                ForgetNodeDialog forget => actions.ForgetNode(forget.Node),
                _ => null,
            };
            // Cancelling, or any dialog without submit work such as Add System, just clears the
            // dialog.
            if (work is null) { setDialog(null); return; }
            var busy = dialog with { Busy = true, Error = null };
            var epoch = currentEpoch();
            setDialog(busy);
            // The continuation runs on the thread pool whether the task succeeded or faulted.
            // PostUi then brings the state update back to the UI thread.
            work.ContinueWith(done => actions.PostUi(() =>
            {
                // ReferenceEquals is used because records compare by value, so a later dialog with
                // equal fields must not be mistaken for this busy instance.
                if (!ReferenceEquals(currentDialog(), busy) || currentEpoch() != epoch) return;
                // A faulted task contributes its innermost exception's message as the error.
                var error = done.IsCompletedSuccessfully ? done.Result : done.Exception?.GetBaseException().Message;
                setDialog(error is null ? null : busy with { Busy = false, Error = error });
                if (error is null)
                    feedback(dialog is RenameNodeDialog renamed ? SystemsText.F("Renamed", renamed.Text.Value?.Trim() ?? "") : SystemsText.F("Forgotten", NodeName(((ForgetNodeDialog)dialog).Node)));
            }), TaskScheduler.Default);
        }
        // Add System and Forget get a title template, the accent primary style and focus handling.
        // Rename gets only the width handling. Forget sets no default button, and its focus
        // handler sends initial focus to Cancel rather than to the destructive action.
        RC.ContentDialogElement? rendered = dialog switch
        {
            AddSystemDialog => (R.Factories.ContentDialog(SystemsText.S("AddSystem"),
                R.Factories.VStack(16,
                    R.ElementExtensions.TextWrapping(R.Factories.TextBlock(SystemsText.S("AddSystemIntro")), TextWrapping.WrapWholeWords),
                    R.ElementExtensions.TextWrapping(R.Factories.TextBlock(SystemsText.S("AddSystemSteps")), TextWrapping.WrapWholeWords)),
                SystemsText.S("OpenConnection")) with
            {
                DefaultButton = ContentDialogButton.Primary,
                OnClosed = Closed
            }).Set(native => ConfigureDialog(native, "SystemsAddDialogTitleTemplate", primaryFocus: true)),
            RenameNodeDialog value => (R.Factories.ContentDialog(
                LocalizationHelper.GetString("NodesPage_Rename_Title"),
                R.Factories.VStack(8,
                    R.ElementExtensions.TextWrapping(R.Factories.TextBlock(
                        string.Format(LocalizationHelper.GetString("NodesPage_Rename_Body"), NodeName(value.Node))), TextWrapping.WrapWholeWords),
                    R.ElementExtensions.AutomationId(R.ElementExtensions.AutomationName(R.ElementExtensions.MaxLength(
                        R.Factories.TextBox(value.Text.Value ?? "", v => value.Text.Value = v, LocalizationHelper.GetString("NodesPage_Rename_Placeholder")), 64),
                        LocalizationHelper.GetString("NodesPage_Rename_Title")), "SystemsRenameInput"),
                    Feedback()),
                LocalizationHelper.GetString("NodesPage_Rename_Primary")) with
            {
                DefaultButton = ContentDialogButton.Primary,
                OnClosed = Closed
            }).Set(ConfigureDialogSizing),
            ForgetNodeDialog value => (R.Factories.ContentDialog(
                SystemsText.F("ForgetTitle", NodeName(value.Node)),
                R.Factories.VStack(16,
                    R.ElementExtensions.TextWrapping(R.Factories.TextBlock(SystemsText.F("ForgetConsequence", value.GatewayName)), TextWrapping.WrapWholeWords),
                    R.ElementExtensions.AutomationId(R.ElementExtensions.Background(R.ElementExtensions.CornerRadius(R.ElementExtensions.Padding(
                        R.Factories.Border(R.ElementExtensions.AutomationId(R.Factories.Grid(
                            [RC.GridSize.Px(120), RC.GridSize.Star(1)],
                            [RC.GridSize.Auto, RC.GridSize.Auto, RC.GridSize.Auto],
                            R.GridExtensions.Grid(Note(SystemsText.S("Field_Platform")), 0, 0),
                            R.GridExtensions.Grid(Value(SystemsText.PlatformName(value.Node.Platform)), 0, 1),
                            R.GridExtensions.Grid(R.ElementExtensions.Margin(Note(SystemsText.S("Field_LastSeen")), 0, 8, 0, 0), 1, 0),
                            R.GridExtensions.Grid(R.ElementExtensions.Margin(Value(value.Node.LastSeen is DateTime lastSeen
                                ? DialogAge(new DateTimeOffset(DateTime.SpecifyKind(lastSeen, DateTimeKind.Utc)), now)
                                : SystemsText.S("Status_Unknown")), 0, 8, 0, 0), 1, 1),
                            R.GridExtensions.Grid(R.ElementExtensions.Margin(Note(SystemsText.S("Field_Paired")), 0, 8, 0, 0), 2, 0),
                            R.GridExtensions.Grid(R.ElementExtensions.Margin(Value(value.Node.ApprovedAt is DateTime approvedAt
                                ? approvedAt.ToLocalTime().ToString("MMM d", CultureInfo.CurrentCulture)
                                : SystemsText.S("Status_Unknown")), 0, 8, 0, 0), 2, 1)),
                            "SystemsForgetFacts")), 16), 8), RC.Theme.Ref("SubtleFillColorSecondaryBrush")), "SystemsForgetFactsSurface"),
                    Feedback()),
                SystemsText.S("ForgetAction")) with
            {
                DefaultButton = ContentDialogButton.None,
                OnClosed = Closed
            }).Set(native => ConfigureDialog(native, "SystemsForgetDialogTitleTemplate", primaryFocus: false)),
            _ => null,
        };

        if (rendered is null) return R.Factories.Empty();
        // A busy dialog renders nothing. When an error comes back, the record is replaced with
        // Busy false and the dialog reappears with the message under its fields.
        if (dialog.Busy) return R.Factories.Empty();
        // Add System's dismiss button reads Close. The other dialogs read Cancel.
        RC.ContentDialogElement opened = rendered with
        {
            IsOpen = true,
            CloseButtonText = dialog is AddSystemDialog ? SystemsText.S("Close") : LocalizationHelper.GetString("NodesPage_Common_Cancel"),
        };
        var forgetDialog = dialog as ForgetNodeDialog;
        // The key includes Show, so a dialog with a different Show value gets a different key and
        // is not treated as the same element as the previous one.
        return opened
            .AutomationName(forgetDialog is not null ? SystemsText.F("ForgetTitle", NodeName(forgetDialog.Node))
                : dialog is AddSystemDialog ? SystemsText.S("AddSystem")
                : LocalizationHelper.GetString("NodesPage_Rename_Title"))
            .AutomationId("SystemsDialog")
            .WithKey("dialog-" + dialog.Show.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Runs every time the reactor configures the native dialog, so each handler is removed before
    /// it is added to avoid stacking duplicates.
    /// </summary>
    private static void ConfigureDialog(ContentDialog dialog, string titleTemplate, bool primaryFocus)
    {
        dialog.TitleTemplate = (DataTemplate)Application.Current.Resources[titleTemplate];
        dialog.PrimaryButtonStyle = (Style)Application.Current.Resources["AccentButtonStyle"];
        ConfigureDialogSizing(dialog);
        dialog.Opened -= FocusPrimary;
        dialog.Opened -= FocusCancel;
        // The cast gives the conditional the event's delegate type. Without it the two method
        // groups would not convert to TypedEventHandler.
        dialog.Opened += primaryFocus ? (global::Windows.Foundation.TypedEventHandler<ContentDialog, ContentDialogOpenedEventArgs>)FocusPrimary : FocusCancel;
        dialog.GettingFocus -= RedirectInitialFocus;
        // The GettingFocus redirect is attached only for Cancel-first dialogs, where it can take
        // focus before the Opened handler runs.
        if (!primaryFocus) dialog.GettingFocus += RedirectInitialFocus;
        // If the dialog is already loaded, Opened may have fired before these handlers existed. A
        // null Tag means focus has not been placed yet, so it is queued directly.
        if (dialog.IsLoaded && dialog.Tag is null)
            QueueDialogFocus(dialog, primaryFocus ? "PrimaryButton" : "CloseButton");
    }

    private static void ConfigureDialogSizing(ContentDialog dialog)
    {
        // The theme's width limits are overridden here, and the real cap is applied in
        // ApplyDialogLayout from the window width.
        dialog.Resources["ContentDialogMaxWidth"] = 560d;
        dialog.Resources["ContentDialogMinWidth"] = 0d;
        dialog.Opened -= SizeDialog;
        dialog.Opened += SizeDialog;
        dialog.SizeChanged -= SizeDialogOnResize;
        dialog.SizeChanged += SizeDialogOnResize;
    }

    private static void SizeDialog(ContentDialog dialog, ContentDialogOpenedEventArgs args)
    {
        XamlRoot root = dialog.XamlRoot;
        // The Changed handler is a local function so that the Closed handler can unsubscribe
        // exactly this instance. Each opening adds one pair, and closing removes it.
        root.Changed += OnDialogXamlRootChanged;
        void OnDialogXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs changed)
        {
            ApplyDialogLayout(dialog);
        }
        void OnDialogClosed(ContentDialog sender, ContentDialogClosedEventArgs _)
        {
            sender.Closed -= OnDialogClosed;
            root.Changed -= OnDialogXamlRootChanged;
        }
        dialog.Closed += OnDialogClosed;
        ApplyDialogLayout(dialog);
    }

    private static void SizeDialogOnResize(object sender, SizeChangedEventArgs args)
    {
        ApplyDialogLayout((ContentDialog)sender);
    }

    private static void ApplyDialogLayout(ContentDialog dialog)
    {
        // Width is the window width minus 48, clamped to 0 through 560. For example, a 400-wide
        // window gives 352, a 1000-wide window gives 560, and a 30-wide window gives 0.
        double available = Math.Max(0, Math.Min(560, dialog.XamlRoot.Size.Width - 48));
        // If the template part is missing, the assignment is skipped.
        FindDialogPart<FrameworkElement>(dialog, "BackgroundElement")?.MaxWidth = available;
        Button? primary = FindDialogButton(dialog, "PrimaryButton");
        Button? cancel = FindDialogButton(dialog, "CloseButton");
        bool stacked = PageResponsiveLayout.TierFor(dialog.XamlRoot.Size.Width) == PageWidthTier.Narrow;
        // The footer is the grid that parents the primary button. Its Tag caches the last stacking
        // decision, so rows and columns are rebuilt only when the width tier flips.
        if (primary is not null && cancel is not null &&
            VisualTreeHelper.GetParent(primary) is Grid footer &&
            (footer.Tag is not bool tiered || tiered != stacked))
        {
            footer.Tag = stacked;
            footer.ColumnDefinitions.Clear(); footer.RowDefinitions.Clear();
            // Narrow layout uses one full-width column, with the primary button above Cancel and
            // an 8 px gap below it. Wider layouts place the two buttons side by side in equal
            // columns, with an 8 px gap to the right of the primary button.
            if (stacked)
            {
                footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            else
            {
                footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            Grid.SetColumn(primary, 0); Grid.SetRow(primary, 0);
            Grid.SetColumn(cancel, stacked ? 0 : 1); Grid.SetRow(cancel, stacked ? 1 : 0);
            primary.HorizontalAlignment = cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
            primary.Margin = stacked ? new Thickness(0, 0, 0, 8) : new Thickness(0, 0, 8, 0);
            cancel.Margin = new Thickness(0);
        }
        if (FindDialogElement(dialog, "SystemsForgetFacts") is Grid facts)
        {
            // Below 400 the labels and values stack in one column. For example, 352 is compact,
            // while 560 keeps the 120 px label column.
            bool compact = available < 400;
            facts.ColumnDefinitions[0].Width = compact ? new GridLength(1, GridUnitType.Star) : new GridLength(120);
            facts.ColumnDefinitions[1].Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            while (facts.RowDefinitions.Count < 6) facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // This relies on children alternating label then value. In wide mode child i goes to
            // row i / 2 and column i % 2, so child 3 lands at row 1, column 1. In compact mode it
            // lands at row 3, column 0.
            for (int i = 0; i < facts.Children.Count; i++)
            {
                var child = (FrameworkElement)facts.Children[i];
                Grid.SetRow(child, compact ? i : i / 2);
                Grid.SetColumn(child, compact ? 0 : i % 2);
            }
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree by automation id. It checks the parent itself first
    /// and returns the first match in pre-order, or null when none is found.
    /// </summary>
    private static FrameworkElement? FindDialogElement(DependencyObject parent, string id)
    {
        if (parent is FrameworkElement element && AutomationProperties.GetAutomationId(element) == id) return element;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (FindDialogElement(VisualTreeHelper.GetChild(parent, i), id) is { } found) return found;
        return null;
    }

    private static void FocusPrimary(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        QueueDialogFocus(sender, "PrimaryButton");
    }

    private static void FocusCancel(ContentDialog sender, ContentDialogOpenedEventArgs args)
    {
        QueueDialogFocus(sender, "CloseButton");
    }

    /// <summary>
    /// Sends the dialog's first focus to Cancel. The Tag is set only if the redirect succeeded, and
    /// a set Tag stops any later redirect or queued focus from moving it again.
    /// </summary>
    private static void RedirectInitialFocus(object sender, Microsoft.UI.Xaml.Input.GettingFocusEventArgs args)
    {
        var dialog = (ContentDialog)sender;
        if (dialog.Tag is null && FindDialogButton(dialog, "CloseButton") is { } cancel &&
            args.TrySetNewFocusedElement(cancel))
            dialog.Tag = "CloseButton";
    }

    private static void QueueDialogFocus(ContentDialog dialog, string name)
    {
        // Low priority lets pending higher-priority dispatcher work run first. The callback then
        // gives up if the dialog has unloaded or focus was already placed, and records the button
        // name in Tag only when Focus succeeds.
        _ = dialog.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (!dialog.IsLoaded) return;
            Button? target = FindDialogButton(dialog, name);
            if (target is not null && dialog.Tag is null && target.Focus(FocusState.Programmatic))
                dialog.Tag = name;
        });
    }

    private static Button? FindDialogButton(DependencyObject parent, string name)
    {
        return FindDialogPart<Button>(parent, name);
    }

    /// <summary>
    /// Like FindDialogElement, but it matches on element Name and type T, which is how template
    /// parts such as the footer buttons are located.
    /// </summary>
    private static T? FindDialogPart<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        if (parent is T element && element.Name == name) return element;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (FindDialogPart<T>(VisualTreeHelper.GetChild(parent, i), name) is { } found) return found;
        return null;
    }

    /// <summary>
    /// A blank or whitespace display name falls back to the short id.
    /// </summary>
    private static string NodeName(GatewayNodeInfo node) => string.IsNullOrWhiteSpace(node.DisplayName) ? node.ShortId : node.DisplayName!;

    private static string DialogAge(DateTimeOffset at, DateTimeOffset now)
    {
        // Negative ages from a timestamp in the future clamp to 0, and the upper clamp keeps the
        // cast to int in range. For example, 45 seconds formats with SecondsAgo and 45, while 90
        // seconds goes to SystemsText.Ago.
        int seconds = (int)Math.Clamp((now - at).TotalSeconds, 0, int.MaxValue);
        return seconds < 60 ? SystemsText.F("SecondsAgo", seconds) : SystemsText.Ago(at, now);
    }

    /// <summary>
    /// Passes "systems" as the destination when that page exists, and null otherwise.
    /// </summary>
    private static string? WebDestination(SystemsViewState state) =>
        state.HasWebSystemsPage ? "systems" : null;

    private static RC.Element OpenWebButton(SystemsViewState state, SystemsPageActions actions, string automationId)
    {
        // The button's name and help text switch between two string sets on the same flag that
        // WebDestination checks.
        string name = state.HasWebSystemsPage ? SystemsText.S("OpenWeb_Name") : SystemsText.S("OpenWeb_RootName");
        string help = state.HasWebSystemsPage ? SystemsText.S("OpenWeb_Help") : SystemsText.S("OpenWeb_RootHelp");
        return R.Factories.Button(Glyph("\uE8A7", 16), () => actions.OpenWeb(WebDestination(state))).SubtleButton()
            .Padding(0).Size(32, 32).VAlign(VerticalAlignment.Center)
            .AutomationName(name).HelpText(help).ToolTip(help)
            .AutomationId(automationId);
    }

    /// <summary>
    /// A heading row above the content. The title and optional badge wrap together in the star
    /// column, and the action sits in the auto-width column to the right. The heading is exposed as
    /// level 3 with the section's automation id plus "Heading".
    /// </summary>
    private static RC.Element Section(string title, RC.Element content, RC.Element action, string automationId, RC.Element? badge = null) =>
        R.Factories.VStack(10,
            R.Factories.Grid([RC.GridSize.Star(1), RC.GridSize.Auto], [RC.GridSize.Auto],
                R.GridExtensions.Grid(
                    R.ElementExtensions.VAlign(WrapRow(8,
                        R.ElementExtensions.AutomationId(R.ElementExtensions.HeadingLevel(R.ElementExtensions.TextWrapping(
                            R.ElementExtensions.FontWeight(R.ElementExtensions.FontSize(R.Factories.TextBlock(title), 13), FontWeights.SemiBold), TextWrapping.WrapWholeWords), AutomationHeadingLevel.Level3), automationId + "Heading"), badge ?? R.Factories.Empty()),
                        VerticalAlignment.Center),
                    0, 0),
                R.GridExtensions.Grid(R.ElementExtensions.VAlign(R.ElementExtensions.Margin(action ?? R.Factories.Empty(), GroupHeadingTopMargin, 0, 0, 0), VerticalAlignment.Center), 0, 1)),
            content).AutomationId(automationId);

    /// <summary>
    /// A flex row that wraps onto new lines, using the same gap between items and between lines,
    /// and stretching items to the row's height.
    /// </summary>
    private static RC.Element WrapRow(double gap, params RC.Element[] children) =>
        R.Factories.FlexRow(children) with
        {
            Wrap = R.Layout.FlexWrap.Wrap,
            ColumnGap = gap,
            RowGap = gap,
            AlignItems = R.Layout.FlexAlign.Stretch
        };
}
