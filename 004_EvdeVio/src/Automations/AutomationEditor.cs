/*
 * Renders the automation editor dialog as a Reactor component. It draws a header, a scrolling form
 * and a footer of Save, Create-and-run and Cancel buttons; the form holds a preserved-settings
 * notice, basics, action, schedule, delivery and a restored-draft notice. Every edit goes through
 * the local Change helper, which transforms the session's CronJobForm, normalizes it, clears stale
 * thread data and revalidates once the user has submitted. Save reads the current session,
 * validates it, adds picker checks found by walking the live visual tree, and then either focuses
 * the first invalid control or calls the store and maps its result to closing, field errors or a
 * banner. The static section renderers work only from their arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Reactor.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared.Cron;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.GridExtensions;
using Control = Microsoft.UI.Xaml.Controls.Control;

namespace EvdeVio.Automations;

/// <summary>
/// Render rebuilds the whole element tree from Props and the session on each call. The element ref,
/// announcer and effect hooks are called unconditionally at the top, so their call order stays the
/// same from render to render.
/// </summary>
internal sealed class AutomationEditor : Component<AutomationEditorProps>
{
    /// <summary>
    /// The labels are text keys. RenderSchedule uses only the Kind column, to test whether the
    /// form's schedule kind is one this editor can edit; a kind missing from this table sends the
    /// schedule section to its read-only, web-managed view.
    /// </summary>
    private static readonly (string Label, CronScheduleKind Kind)[] ScheduleKinds =
    [
        ("Kind_Every", CronScheduleKind.Every),
        ("Kind_At", CronScheduleKind.At),
        ("Kind_Cron", CronScheduleKind.Cron)
    ];

    /// <summary>
    /// Order matters: RenderSchedule puts these after the At and Every choices, so the pattern at
    /// position i is combo index i + 2 (Daily 2, Weekdays 3, Weekly 4), and the handler maps index
    /// back with index - 2.
    /// </summary>
    private static readonly (string Label, CronCalendarPattern Pattern)[] CalendarPatterns =
    [
        ("Preset_Daily", CronCalendarPattern.Daily),
        ("Preset_Weekdays", CronCalendarPattern.Weekdays),
        ("Preset_Weekly", CronCalendarPattern.Weekly)
    ];

    /// <summary>
    /// Position in this array is the selected index of the unit combo, and each label is looked up
    /// as "Unit_" plus the enum name. A form unit not listed here gives index -1.
    /// </summary>
    private static readonly CronDurationUnit[] EveryUnits =
        [CronDurationUnit.Milliseconds, CronDurationUnit.Seconds, CronDurationUnit.Minutes, CronDurationUnit.Hours];

    /// <summary>
    /// Lazy, so the system zone list is built once, on first use by the timezone suggestions in
    /// cron mode.
    /// </summary>
    private static readonly Lazy<string[]> TimeZones = new(LoadTimeZones);

    /// <summary>
    /// Null when the local zone has no IANA-style id; null hides the "use local time zone" link.
    /// </summary>
    private static readonly Lazy<string?> LocalTimeZone = new(LoadLocalTimeZone);

    /// <summary>
    /// Passed to a TimePicker when the form marks its time as missing. The time handlers in turn
    /// treat any negative TimeSpan as "no time chosen": they set the Missing flag and leave the
    /// schedule as it is.
    /// </summary>
    private static readonly TimeSpan UnselectedTime = TimeSpan.FromSeconds(-1);

    /// <summary>
    /// Fields that have their own control with an inline error. RenderPreserved shows errors for
    /// every other field in its notice, so those errors still reach the user.
    /// </summary>
    private static readonly HashSet<CronFormField> VisibleFields =
    [
        CronFormField.Name,
        CronFormField.RunDate,
        CronFormField.EveryAmount,
        CronFormField.Kind,
        CronFormField.CronTz,
        CronFormField.Prompt,
        CronFormField.DeliveryMode,
        CronFormField.DeliveryTo,
        CronFormField.RunTime,
        CronFormField.CalendarDay
    ];

    public override Element Render()
    {
        // Save uses this root both to inspect the live pickers and to focus the first invalid
        // control.
        ElementRef<Grid> rootRef = this.UseElementRef<Grid>();
        AnnounceHandle announce = UseAnnounce();
        var (host, session, ownerAgent, canEdit, readSession, updateSession, onClose) = Props;
        AutomationsText t = host.Text;
        // The effect is keyed on the preview text, so a new schedule description is announced only
        // when it changes. A null preview maps to "", and the null check skips announcing it.
        string? preview = SchedulePreview(t, session.Form);
        UseEffect(() =>
        {
            if (preview is not null)
                announce.Announce(preview);
        }, preview ?? "");
        // Errors are recomputed only after the first submit, so a fresh form shows no errors while
        // it is being filled in. Edit mode passes Source as the source, Clone as the clone source,
        // and Create passes neither. RenderAction sets sessionTargetChanged, which is handed on to
        // Normalize.
        void Change(Func<CronJobForm, CronJobForm> change, bool sessionTargetChanged = false) =>
            updateSession(current =>
            {
                CronJobForm changed = current.Form.WithStaleThreadCleared(
                    change(current.Form).Normalize(sessionTargetChanged));
                return current with
                {
                    Form = changed,
                    Errors = current.Submitted
                        ? Validate(changed, current.Mode == EditorMode.Edit ? current.Source : null,
                            current.Mode == EditorMode.Clone ? current.Source : null)
                        : current.Errors
                };
            });

        async Task Save(bool runAfter)
        {
            // readSession gives the latest state rather than the one captured at render. A missing
            // session, or a save already in progress, makes repeated clicks do nothing.
            EditorSession? current = readSession();
            if (current is null || current.Saving) return;
            CronJobForm saveForm = current.Form;
            CronJob? saveSource = current.Mode == EditorMode.Edit ? current.Source : null;
            CronJob? cloneSource = current.Mode == EditorMode.Clone ? current.Source : null;
            // Copied into a mutable dictionary so the picker checks below can add entries.
            // Validation runs on the normalized form.
            Dictionary<CronFormField, CronFormError> validation = new(
                Validate(saveForm.Normalize(), saveSource, cloneSource));
            // These checks read the rendered controls. The time picker currently shown (run time
            // for At, calendar time otherwise) adds TimeRequired when it has no selection, and a
            // shown weekday combo with index below 0 adds DayRequired. A control that is not
            // rendered is not found and adds nothing.
            if (rootRef.Current is { } pickerRoot)
            {
                string timeField = saveForm.ScheduleKind == CronScheduleKind.At
                    ? "AutomationEditorRunTime"
                    : "AutomationEditorCalendarTime";
                if (FindControl(pickerRoot, timeField) is TimePicker { SelectedTime: null })
                    validation[CronFormField.RunTime] = CronFormError.TimeRequired;
                if (FindControl(pickerRoot, "AutomationEditorWeekday") is ComboBox { SelectedIndex: < 0 })
                    validation[CronFormField.CalendarDay] = CronFormError.DayRequired;
            }

            // Setting Submitted switches Change into live revalidation for every later edit.
            updateSession(state => state with { Submitted = true, Errors = validation });

            if (validation.Count > 0)
            {
                // When the only error is a web-managed one, the banner shows that specific
                // message. Any other error set shows the generic validation summary.
                string message = validation.Count == 1 &&
                    validation.Values.Single() is CronFormError.TimingWebManaged or CronFormError.DeliveryWebManaged
                        ? t.FormError(validation.Values.Single())
                        : t["Designer_ValidationSummary"];
                updateSession(state => state with { Banner = (t["Editor_CantSave"], message, InfoBarSeverity.Error) });
                announce.Announce(message, true);
                // Focusing is queued at low priority on the root's dispatcher, so it runs after
                // the pending session updates have rendered their error text.
                if (rootRef.Current is { } invalidRoot)
                    invalidRoot.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                    {
                        // Falls back to the Save button when no listed field has an error.
                        string invalidControl = FirstInvalidControl(validation, saveForm);
                        if (FindControl(invalidRoot, invalidControl) is { } field)
                        {
                            field.StartBringIntoView();
                            field.Focus(FocusState.Programmatic);
                        }
                    });
                return;
            }
            // Saving disables both action buttons and the scroll area until the store answers.
            updateSession(state => state with { Saving = true, Banner = null });
            AutomationsSaveResult result = await host.Store.SaveAsync(saveForm, saveSource, cloneSource, runAfter);
            // Saving is cleared before the result is handled, so each case below leaves the form
            // enabled again.
            updateSession(state => state with { Saving = false });
            switch (result)
            {
                case AutomationsSaveResult.Saved saved:
                    onClose(saved.Job.Id);
                    break;
                // The store's own field errors replace the ones found locally.
                case AutomationsSaveResult.Invalid invalid:
                    updateSession(state => state with { Errors = invalid.Errors });
                    break;
                // The form is reloaded from the server's latest copy, discarding local edits.
                // Source becomes that copy, so the next Save passes it as the source.
                case AutomationsSaveResult.Conflict conflict when conflict.Latest is { } latest:
                    updateSession(state => state with
                    {
                        Source = latest,
                        Form = CronJobForm.FromJob(latest),
                        Banner = (t["Notice_ConflictTitle"], t["Notice_Conflict"], InfoBarSeverity.Warning)
                    });
                    break;
                // No latest copy could be loaded, so the local edits are kept and only an error
                // banner is shown.
                case AutomationsSaveResult.Conflict:
                    updateSession(state => state with
                    {
                        Banner = (t["Notice_ConflictTitle"], t["Notice_ConflictUnloadable"], InfoBarSeverity.Error)
                    });
                    break;
                case AutomationsSaveResult.Failed failed:
                    updateSession(state => state with { Banner = (t["Editor_SaveFailed"], failed.Message, InfoBarSeverity.Error) });
                    break;
                case AutomationsSaveResult.MissingRevision:
                    updateSession(state => state with { Banner = (t["Editor_SaveFailed"], t["Notice_MissingRevision"], InfoBarSeverity.Error) });
                    break;
            }
        }
        // DateRequired gets a dedicated choose-a-date message; every other error uses the shared
        // error text, and a field with no error gives null.
        Func<CronFormField, string?> err = field => session.Errors.TryGetValue(field, out CronFormError e)
            ? (e == CronFormError.DateRequired ? t["Designer_ChooseDate"] : t.FormError(e))
            : null;
        CronJob? source = session.Mode == EditorMode.Edit ? session.Source : null;
        CronJob? cloneSource = session.Mode == EditorMode.Clone ? session.Source : null;
        // Edit and Clone fall back to the form's name when the source has no title.
        string title = session.Mode switch
        {
            EditorMode.Edit => t.Format("Editor_EditTitle", session.Source?.Title ?? session.Form.Name),
            EditorMode.Clone => t.Format("Review_CopyAsNewTitle", cloneSource?.Title ?? session.Form.Name),
            _ => t["NewAutomation"]
        };

        // Entries are null where a banner or notice does not apply. The preserved notice computes
        // its web-managed timing flag directly from native validation, independent of Submitted,
        // so it shows before the first save. The agent hint uses the existing job's owner when
        // editing and the ownerAgent prop otherwise. Discarding a restored draft resets to
        // InitialForm and clears Submitted, so validation goes quiet again.
        var children = new List<Element?>
        {
            session.Banner is { } banner
                ? (InfoBar(banner.Title, banner.Message)
                    with
                    { Severity = banner.Severity, OnClosed = () => updateSession(current => current with { Banner = null }) })
                    .AutomationId("AutomationEditorBanner")
                : null,
            canEdit
                ? null
                : (InfoBar(null, host.Store.State.Connected ? t["ReadOnly"] : t["Disconnected_BannerBody"])
                    with { Severity = InfoBarSeverity.Warning, IsClosable = false })
                    .AutomationId("AutomationEditorAccess"),
            session.Source is null
                ? null
                : RenderPreserved(
                    host,
                    session.Source,
                    session.Errors,
                    session.Form.ValidateForNative(
                        session.Mode == EditorMode.Edit ? session.Source : null,
                        session.Mode == EditorMode.Clone ? session.Source : null).ContainsKey(CronFormField.Timing)),
            RenderBasics(host, session.Form, Change, err, source?.Owner ?? ownerAgent, source is not null),
            RenderAction(host, session.Form, Change, err, session.Source),
            RenderSchedule(host, session.Form, Change, err, session.Source),
            RenderDelivery(host, session.Form, session.Source, Change, err, SavedTargets(host.Store.State.Jobs)),
            session.RestoredDraft
                ? HStack(
                    8,
                    AutomationsVisuals.Secondary(t["Designer_DraftKept"]),
                    HyperlinkButton(t["Designer_DiscardDraft"], null,
                        () => updateSession(current => current with
                        {
                            Form = current.InitialForm,
                            Submitted = false,
                            RestoredDraft = false,
                            Errors = ImmutableDictionary<CronFormField, CronFormError>.Empty,
                            Banner = null
                        }))
                      .AutomationId("AutomationEditorDiscardDraft"))
                  .AutomationId("AutomationEditorDraftNotice")
                : null
        };
        // Narrow layout is one column with three rows that stack Save, Create-and-run and Cancel,
        // with top margins between them. Wide layout is one row where a star spacer in column 2
        // pushes Cancel to the right edge, with left margins instead. In Edit mode the
        // Create-and-run slot holds an empty element.
        var form = Grid(
            columns: Props.Narrow
                ? [GridSize.Star(1)]
                : [GridSize.Auto, GridSize.Auto, GridSize.Star(1), GridSize.Auto],
            rows: Props.Narrow
                ? [GridSize.Auto, GridSize.Auto, GridSize.Auto]
                : [GridSize.Auto],
            children: [
                Button(session.Saving ? t["Editor_Saving"] : session.Mode == EditorMode.Edit ? t["Editor_Save"] : t["Editor_Create"],
                        onClick: () => Save(false))
                    .ApplyStyle("AccentButtonStyle")
                    .AutomationName(session.Mode == EditorMode.Edit ? t["Editor_Save"] : t["Editor_Create"])
                    .IsEnabled(!session.Saving && canEdit)
                    .HAlign(HorizontalAlignment.Stretch)
                    .WithKey("AutomationEditorSave")
                    .AutomationId("AutomationEditorSave")
                    .Grid(row: 0, column: 0, rowSpan: 1, columnSpan: 1),
                (session.Mode == EditorMode.Edit
                    ? Empty()
                    : Button(t["Editor_CreateAndRun"], onClick: () => Save(true))
                        .AutomationName(t["Editor_CreateAndRun"])
                        .IsEnabled(!session.Saving && canEdit)
                        .HAlign(HorizontalAlignment.Stretch)
                        .Margin(Props.Narrow ? 0 : 8, Props.Narrow ? 8 : 0, 0, 0)
                        .WithKey("AutomationEditorCreateAndRun")
                        .AutomationId("AutomationEditorCreateAndRun"))
                    .Grid(row: Props.Narrow ? 1 : 0, column: Props.Narrow ? 0 : 1, rowSpan: 1, columnSpan: 1),
                Props.Narrow
                    ? Empty()
                    : Empty().Grid(row: 0, column: 2, rowSpan: 1, columnSpan: 1),
                Button(t["Cancel"], onClick: () => onClose(null))
                    .AutomationName(t["Cancel"])
                    .AutomationId("AutomationEditorCancel")
                    .HAlign(HorizontalAlignment.Stretch).WithKey("AutomationEditorCancel")
                    .Margin(Props.Narrow ? 0 : 8, Props.Narrow ? 8 : 0, 0, 0)
                    .Grid(row: Props.Narrow ? 2 : 0, column: Props.Narrow ? 0 : 3, rowSpan: 1, columnSpan: 1)
            ]);

        var footer = Border(form)
            .Padding(24, 12)
            .Background(Theme.LayerFill)
            .BorderBrush(Theme.DividerStroke)
            .BorderThickness(0, 1, 0, 0);

        // The layout has three rows: header, star-sized scroll area and footer. The announcer
        // region is added last and carries no grid position.
        return Grid(
            columns: [GridSize.Star(1)],
            rows: [GridSize.Auto, GridSize.Star(1), GridSize.Auto],
            children: [
                VStack(
                    2,
                    AutomationsVisuals.DialogHeader(session.Mode == EditorMode.Create ? "\uE710" : session.Mode == EditorMode.Clone ? "\uE8C8" : "\uE70F", title, false, "AutomationEditorTitle"),
                    AutomationsVisuals.Secondary(t["Editor_Subtitle"], 13))
                    .Padding(24, 0, 24, 12)
                    .Grid(row: 0, column: 0, rowSpan: 1, columnSpan: 1),
                ScrollView(VStack(16, [.. children])
                        .Padding(24, 0, 24, 24)
                        .MaxWidth(688)
                        .HAlign(HorizontalAlignment.Stretch))
                    .AutomationId("AutomationEditorForm")
                    .IsEnabled(!session.Saving)
                    .Grid(row: 1, column: 0, rowSpan: 1, columnSpan: 1),
                footer.Grid(row: 2, column: 0, rowSpan: 1, columnSpan: 1),
                announce.Region.AutomationId("AutomationEditorAnnouncements")
            ])
            .AutomationId("AutomationEditor")
            .Ref(rootRef);
    }

    /// <summary>
    /// Extends native validation with one rule. Announce delivery to a target other than "owner"
    /// needs a To value. A job that already has announce delivery with a blank To, a null Target
    /// and the same channel is exempt, so it can be saved unchanged. For example, a saved job with
    /// channel "last", blank To and null Target passes while the form keeps channel "last".
    /// Changing the channel to anything else yields ToRequired.
    /// </summary>
    private static IReadOnlyDictionary<CronFormField, CronFormError> Validate(
        CronJobForm form, CronJob? source, CronJob? cloneSource = null)
    {
        var errors = new Dictionary<CronFormField, CronFormError>(form.ValidateForNative(source, cloneSource));
        if (form.DeliveryMode == "announce" &&
            form.DeliveryTarget != "owner" && string.IsNullOrWhiteSpace(form.DeliveryTo))
        {
            var preserved = source?.Delivery;
            bool oldWinUiRow = preserved?.Mode == "announce" &&
                string.IsNullOrWhiteSpace(preserved.To) && preserved.Channel == form.DeliveryChannel &&
                preserved.Target is null;
            if (!oldWinUiRow)
                errors[CronFormField.DeliveryTo] = CronFormError.ToRequired;
        }
        return errors;
    }

    /// <summary>
    /// Returns null when the form's schedule cannot be described yet. At schedules get the local
    /// zone's display name because their times are picked in local time. Cron schedules with a
    /// blank zone get the gateway-timezone label. Every schedules, and cron schedules with an
    /// explicit zone, are returned as they are.
    /// </summary>
    private static string? SchedulePreview(AutomationsText text, CronJobForm form)
    {
        string? schedule = text.FormSchedule(form);
        return schedule is null
            ? null
            : form.ScheduleKind switch
            {
                CronScheduleKind.At => text.Format("Schedule_WithTimezone", schedule, TimeZoneInfo.Local.DisplayName),
                CronScheduleKind.Cron when string.IsNullOrWhiteSpace(form.CronTz) =>
                    text.Format("Schedule_WithTimezone", schedule, text["GatewayTimezone"]),
                _ => schedule
            };
    }

    /// <summary>
    /// The table's order sets the focus priority, and the time and delivery-target ids depend on
    /// the current schedule kind and delivery mode. If no listed field has an error, FirstOrDefault
    /// yields a default tuple whose Item2 is null, and the ?? falls back to the Save button. This
    /// also covers errors on fields not in the table.
    /// </summary>
    private static string FirstInvalidControl(IReadOnlyDictionary<CronFormField, CronFormError> errors, CronJobForm form) =>
        new[]
        {
            (CronFormField.Name, "AutomationEditorName"),
            (CronFormField.Prompt, "AutomationEditorPrompt"),
            (CronFormField.RunDate, "AutomationEditorRunDate"),
            (CronFormField.RunTime, form.ScheduleKind == CronScheduleKind.At
                ? "AutomationEditorRunTime"
                : "AutomationEditorCalendarTime"),
            (CronFormField.CalendarDay, "AutomationEditorWeekday"),
            (CronFormField.EveryAmount, "AutomationEditorEveryAmount"),
            (CronFormField.Kind, "AutomationEditorScheduleKind"),
            (CronFormField.CronTz, "AutomationEditorTimezone"),
            (CronFormField.DeliveryMode, "AutomationEditorDeliveryMode"),
            (CronFormField.DeliveryTo, form.DeliveryMode == "webhook"
                ? "AutomationEditorWebhook"
                : "AutomationEditorTo")
        }.FirstOrDefault(item => errors.ContainsKey(item.Item1)).Item2 ?? "AutomationEditorSave";

    /// <summary>
    /// Depth-first, pre-order search that returns the first Control whose automation id matches.
    /// Only Control instances are tested, so ids set on panels are never found; recursion goes as
    /// deep as the visual tree.
    /// </summary>
    private static Control? FindControl(DependencyObject parent, string id)
    {
        if (parent is Control control && AutomationProperties.GetAutomationId(control) == id)
            return control;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (FindControl(VisualTreeHelper.GetChild(parent, i), id) is { } found)
                return found;
        return null;
    }

    /// <summary>
    /// Builds a non-closable notice that lists settings the editor keeps but does not show, plus
    /// errors on fields outside VisibleFields. Distinct collapses fields that map to the same
    /// message, and the timing message is added only if it is not already present. Returns null
    /// when there is nothing to say. The severity is Warning if any issue exists, otherwise
    /// Informational.
    /// </summary>
    private static Element? RenderPreserved(
        AutomationsHost host, CronJob source, IReadOnlyDictionary<CronFormField, CronFormError> errors,
        bool timingWebManaged)
    {
        AutomationsText t = host.Text;
        IReadOnlyList<string> details = t.PreservedSettings(source);
        var issues = errors
            .Where(e => !VisibleFields.Contains(e.Key))
            .Select(e => t.FormError(e.Value))
            .Distinct()
            .ToList();
        if (timingWebManaged && !issues.Contains(t.FormError(CronFormError.TimingWebManaged)))
            issues.Add(t.FormError(CronFormError.TimingWebManaged));
        if (details.Count == 0 && issues.Count == 0) return null;
        var lines = new List<string>();
        // Details are joined with the culture's list separator plus a space; with "," as the
        // separator, the details a and b become "a, b".
        if (details.Count > 0) lines.Add(t.Format("Editor_PreservedBody", string.Join(CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ", details)));
        lines.AddRange(issues);
        return (InfoBar(t["Editor_PreservedTitle"], string.Join(" ", lines))
            with
            { Severity = issues.Count > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Informational,
              IsClosable = false, ActionButtonContent = t["OpenInWeb"],
              OnActionButtonClick = () => host.OpenWeb(source.Id) })
            .AutomationId("AutomationEditorPreserved");
    }

    /// <summary>
    /// The open-in-web button appears only when there is a job id, so unsaved jobs get the note
    /// without a button.
    /// </summary>
    private static Element WebManagedNote(AutomationsHost host, string message, string? jobId, string automationId) =>
        (InfoBar(null, message)
            with { Severity = InfoBarSeverity.Informational, IsClosable = false,
                   ActionButtonContent = jobId is null ? null : host.Text["OpenInWeb"],
                   OnActionButtonClick = jobId is null ? null : () => host.OpenWeb(jobId) })
            .AutomationId(automationId);

    private static Element Section(string title, params Element?[] children) =>
        VStack(12, TextBlock(title).FontSize(16).FontWeight(FontWeights.SemiBold),
            VStack(8, children));

    /// <summary>
    /// An error replaces the help as the control's help text and is set as its item status for
    /// assistive technology. Visible help text stays below the control even while an error shows.
    /// </summary>
    private static Element Field(Element control, string? error, string? help = null) =>
        VStack(4, control.HelpText(error ?? help ?? "").ItemStatus(error ?? ""),
            help is null ? Empty() : AutomationsVisuals.Secondary(help),
            AutomationsVisuals.ErrorText(error, "AutomationEditorFieldError"));

    private static Element Text(string header, string value, Action<string> changed,
        string automationId, string? placeholder = null, bool multiline = false, bool showHeader = true)
    {
        TextBoxElement box = AutomationTextInput.TextBox(value, changed, placeholder, showHeader ? header : null)
            .AutomationId(automationId).AutomationName(header);
        // The name box gets an explicit TabIndex of 0, which places it ahead of controls with a
        // higher tab index.
        if (automationId == "AutomationEditorName")
            box = box.Set(native => native.TabIndex = 0);
        return multiline
            ? box.AcceptsReturn(true).TextWrapping(TextWrapping.Wrap).MinHeight(96)
            : box;
    }

    /// <summary>
    /// Suggestions are filtered by a case-insensitive substring match on the trimmed value; an
    /// empty value shows all of them. For example, "eur" keeps "Europe/Paris". At most 50 are
    /// shown, and choosing one goes through the same change callback as typing.
    /// </summary>
    private static Element Suggest(string header, string value, IReadOnlyList<string> suggestions,
        Action<string> changed, string automationId, string? placeholder = null) =>
        (AutomationTextInput.AutoSuggestBox(value, changed) with
        {
            OnSuggestionChosen = changed,
            Header = header,
            PlaceholderText = placeholder,
            Suggestions = suggestions
                .Where(s => string.IsNullOrWhiteSpace(value) || s.Contains(value.Trim(), StringComparison.OrdinalIgnoreCase))
                .Take(50)
                .ToArray(),
        })
        .AutomationId(automationId).AutomationName(header);

    /// <summary>
    /// A cleared selection reports a negative index, which is dropped here, so callers only ever
    /// receive a valid index.
    /// </summary>
    private static Element Choice(string header, string[] labels, int selected, Action<int> changed,
        string automationId, bool enabled = true) =>
        ComboBox(labels, selected, index =>
            { if (index >= 0) changed(index); }).Header(header).IsEnabled(enabled).MinWidth(200)
            .AutomationId(automationId).AutomationName(header);

    /// <summary>
    /// The help text is indented 28 to line up under the checkbox label rather than the box.
    /// </summary>
    private static Element Check(string label, bool value, Action<bool> changed,
        string automationId, string? help = null) =>
        VStack(0,
            CheckBox(value, changed, label).AutomationId(automationId),
            help is null ? Empty() : AutomationsVisuals.Secondary(help).Margin(28, 0, 0, 0));

    /// <summary>
    /// Wrapped in its own component so each row keeps its own stacked state.
    /// </summary>
    private static Element Row(params Element[] children) =>
        Factories.Component<AutomationEditorRow, AutomationEditorRowProps>(new AutomationEditorRowProps(children));

    internal sealed record AutomationEditorRowProps(Element[] Children);

    /// <summary>
    /// Lays children out in equal star columns with 6 on the inner sides, which gives a 12 gutter.
    /// Three children get margins (0,0,6,0), (6,0,6,0) and (6,0,0,0). Below 400 wide it switches to
    /// one column with a 12 top margin on each child after the first. The switch comes from
    /// SizeChanged, so the first render is side by side. Children are keyed by index.
    /// </summary>
    internal sealed class AutomationEditorRow : Component<AutomationEditorRowProps>
    {
        public override Element Render()
        {
            var (stacked, setStacked) = UseState(false);
            return Grid(
                    columns: stacked
                        ? [GridSize.Star(1)]
                        : [.. Enumerable.Repeat(GridSize.Star(1), Props.Children.Length)],
                    rows: stacked
                        ? [.. Enumerable.Repeat(GridSize.Auto, Props.Children.Length)]
                        : [GridSize.Auto],
                    children: Props.Children.Select((child, index) =>
                        child.Margin(
                                stacked || index == 0 ? 0 : 6,
                                stacked && index > 0 ? 12 : 0,
                                stacked || index == Props.Children.Length - 1 ? 0 : 6,
                                0)
                            .Grid(stacked ? index : 0, stacked ? 0 : index)
                            .WithKey($"c{index}")).ToArray())
                .OnSizeChanged((_, args) => setStacked(args.NewSize.Width < 400));
        }
    }

    /// <summary>
    /// The agent list comes from the store's filter over the known agents, and agentHint is shown
    /// as the placeholder. Help text differs between creating and editing.
    /// </summary>
    private static Element RenderBasics(AutomationsHost host, CronJobForm form, Action<Func<CronJobForm, CronJobForm>, bool> update,
        Func<CronFormField, string?> err, string? agentHint, bool editing)
    {
        AutomationsText t = host.Text;
        return Section(t["Section_Basics"],
            Field(Text(t.Format("Designer_RequiredField", t["Field_Name"]), form.Name,
                    value => update(f => f with { Name = value }, false),
                    "AutomationEditorName"), err(CronFormField.Name)),
            Row(Field(Suggest(t["Field_Agent"], form.AgentId,
                        host.Store.State.FilterAgents(host.KnownAgents()),
                        value => update(f => f with { AgentId = value }, false),
                        "AutomationEditorAgent", agentHint),
                    null,
                    editing ? t["Help_AgentEdit"] : t["Help_Agent"]),
                VStack(4,
                    ToggleSwitch(form.Enabled, value => update(f => f with { Enabled = value }, false),
                            t["On"], t["Off"], t["Field_Enabled"])
                        .AutomationId("AutomationEditorEnabled"))));
    }

    private static Element RenderSchedule(AutomationsHost host, CronJobForm form, Action<Func<CronJobForm, CronJobForm>, bool> update,
        Func<CronFormField, string?> err, CronJob? source)
    {
        AutomationsText t = host.Text;
        // A kind missing from ScheduleKinds gets a read-only view of the saved schedule and a
        // web-managed note, with no editing controls.
        int scheduleIndex = Array.FindIndex(ScheduleKinds, k => k.Kind == form.ScheduleKind);
        if (scheduleIndex < 0)
            return Section(t["Section_Schedule"],
                source is null ? null : TextBlock(t.Schedule(source.Schedule)).FontSize(14).FontWeight(FontWeights.SemiBold).TextWrapping(TextWrapping.WrapWholeWords)
                    .AutomationId("AutomationEditorScheduleSummary"),
                WebManagedNote(host, t["Schedule_WebManaged"], source?.Id, "AutomationEditorWebSchedule"));

        var children = new List<Element?>();
        var parsed = CronCalendar.TryParse(form.CronExpr);
        // -1 when the cron expression does not parse or its pattern is not in CalendarPatterns.
        int calendarIndex = Array.FindIndex(CalendarPatterns, p => parsed is { } value && value.Pattern == p.Pattern);
        // The combo order differs from ScheduleKinds: At is 0, Every is 1, and a recognised
        // calendar pattern is 2 to 4. Any other cron expression gives -1, which shows no
        // selection.
        int selected = form.ScheduleKind == CronScheduleKind.At
            ? 0
            : form.ScheduleKind == CronScheduleKind.Every
                ? 1
                : calendarIndex >= 0 ? calendarIndex + 2 : -1;
        string[] choices = [t["Kind_At"], t["Kind_Every"], .. CalendarPatterns.Select(p => t[p.Label])];
        // Indexes 0 and 1 just switch kind. Higher indexes switch to Cron and build an expression
        // for the chosen pattern. The time comes from the expression parsed at render, or
        // DefaultTime if it did not parse, and the weekday comes from the current expression. The
        // missing flags are cleared because the built expression has both a time and a day. For
        // example, switching a weekly 09:00 expression to Daily (index 2) builds Daily at 09:00.
        children.Add(Choice(t["Review_Repeats"], choices, selected, index =>
        {
            if (index < 2)
                update(f => f.WithScheduleKind(index == 0 ? CronScheduleKind.At : CronScheduleKind.Every), false);
            else
                update(f =>
                {
                    return f.WithScheduleKind(CronScheduleKind.Cron) with
                    {
                        CronExpr = CronCalendar.Build(CalendarPatterns[index - 2].Pattern,
                            parsed?.Time ?? CronCalendar.DefaultTime, CronCalendar.WeeklyDay(f.CronExpr)),
                        ScheduleTimeMissing = false,
                        ScheduleDayMissing = false
                    };
                }, false);
        }, "AutomationEditorScheduleKind", enabled: true));

        switch (form.ScheduleKind)
        {
            case CronScheduleKind.Every:
            {
                children.Add(Row(
                    Field(Text(t["Field_Every"], form.EveryAmount,
                            value => update(f => f with { EveryAmount = value }, false),
                            "AutomationEditorEveryAmount"), err(CronFormField.EveryAmount)),
                    Choice(t["Field_Unit"], EveryUnits.Select(u => t["Unit_" + u]).ToArray(),
                        Array.IndexOf(EveryUnits, form.EveryUnit),
                        i => update(f => f with { EveryUnit = EveryUnits[i] }, false),
                        "AutomationEditorEveryUnit")));
                break;
            }
            case CronScheduleKind.At:
            {
                // Now is only a fallback for display and for combining. The date picker still
                // shows the form's value, which may be null, while the time picker shows the time
                // of day taken from this fallback.
                DateTimeOffset at = form.ScheduleAt ?? DateTimeOffset.Now;
                children.Add(Row(
                    VStack(4,
                        AutomationsVisuals.Secondary(t["Field_RunDate"], 13),
                        CalendarDatePicker(form.ScheduleAt, date =>
                                update(f => f with { ScheduleAt = Combine(date, f.ScheduleAt?.TimeOfDay ?? at.TimeOfDay) }, false))
                            .AutomationId("AutomationEditorRunDate").AutomationName(t["Field_RunDate"])),
                    VStack(4,
                        AutomationsVisuals.Secondary(t["Field_RunTime"], 13),
                        TimePicker(form.ScheduleTimeMissing ? UnselectedTime : at.TimeOfDay, time =>
                                update(f => f with
                                {
                                    ScheduleTimeMissing = time < TimeSpan.Zero,
                                    ScheduleAt = time < TimeSpan.Zero ? f.ScheduleAt : Combine(f.ScheduleAt ?? at, time)
                                }, false))
                            .AutomationId("AutomationEditorRunTime").AutomationName(t["Field_RunTime"]))));
                children.Add(AutomationsVisuals.ErrorText(err(CronFormField.RunDate), "AutomationEditorRunAtError"));
                children.Add(AutomationsVisuals.ErrorText(err(CronFormField.RunTime), "AutomationEditorTimeError"));
                children.Add(AutomationsVisuals.Secondary(t.Format("Help_RunAtLocal", TimeZoneInfo.Local.DisplayName))
                    .AutomationId("AutomationEditorRunAtZone"));
                children.Add(Check(t["Field_DeleteAfterRun"], form.DeleteAfterRun,
                    value => update(f => f with { DeleteAfterRun = value }, false),
                    "AutomationEditorDeleteAfterRun", t["Help_DeleteAfterRun"]));
                break;
            }
            case CronScheduleKind.Cron:
            {
                // A null result means the expression is not a recognised calendar shape. It is
                // then shown verbatim and read-only, with a web-managed note.
                var calendar = CronCalendar.TryParse(form.CronExpr);
                if (calendar is null)
                {
                    children.Add(Border(TextBlock(form.CronExpr).FontFamily("Cascadia Mono, Consolas").FontSize(13)
                                .IsTextSelectionEnabled(true)).Padding(12, 8).CornerRadius(6)
                        .Background(Theme.SubtleFill).AutomationName(t["Field_Expression"])
                        .AutomationId("AutomationEditorCustomCron"));
                    children.Add(WebManagedNote(host, t["Schedule_CustomCron"], source?.Id, "AutomationEditorWebCron"));
                }
                children.Add(AutomationsVisuals.ErrorText(err(CronFormField.Kind), "AutomationEditorCronError"));
                // The time picker appears only for a parsed pattern other than None. Picking a
                // time rebuilds the expression with the same pattern and weekday.
                children.Add(Row(
                    calendar is { } chosen && chosen.Pattern != CronCalendarPattern.None
                        ? VStack(4,
                            AutomationsVisuals.Secondary(t["Field_RunTime"], 13),
                            TimePicker(form.ScheduleTimeMissing ? UnselectedTime : chosen.Time, picked =>
                                    update(f => f with
                                    {
                                        ScheduleTimeMissing = picked < TimeSpan.Zero,
                                        CronExpr = picked < TimeSpan.Zero
                                            ? f.CronExpr
                                            : CronCalendar.Build(chosen.Pattern, picked, CronCalendar.WeeklyDay(f.CronExpr))
                                    }, false))
                                .AutomationId("AutomationEditorCalendarTime").AutomationName(t["Field_RunTime"]))
                        : Empty(),
                    Field(Suggest(t["Field_Timezone"], form.CronTz, TimeZones.Value,
                            value => update(f => f with { CronTz = value }, false),
                            "AutomationEditorTimezone", t["Placeholder_Timezone"]),
                        err(CronFormField.CronTz), t["Help_Timezone"])));
                // The link appears only when the local zone is known and differs, by ordinal
                // comparison, from the trimmed zone in the form.
                string? local = LocalTimeZone.Value;
                if (local is not null && !string.Equals(form.CronTz.Trim(), local, StringComparison.Ordinal))
                    children.Add(HyperlinkButton(t.Format("UseLocalTimezone", local), null,
                            () => update(f => f with { CronTz = local }, false))
                        .AutomationId("AutomationEditorUseLocalTimezone"));
                // DayNames starts at Sunday, as DayOfWeek does, so the combo index casts directly
                // to a DayOfWeek. The selection is -1 while the day is marked missing. A pick
                // rebuilds the expression with the pattern and time parsed at render.
                if (calendar is { } weekly && weekly.Pattern == CronCalendarPattern.Weekly)
                {
                    children.Add(ComboBox(CultureInfo.CurrentCulture.DateTimeFormat.DayNames,
                            form.ScheduleDayMissing ? -1 : (int)CronCalendar.WeeklyDay(form.CronExpr),
                            i => update(f => f with
                            {
                                ScheduleDayMissing = i < 0,
                                CronExpr = i < 0 ? f.CronExpr : CronCalendar.Build(weekly.Pattern, weekly.Time, (DayOfWeek)i)
                            }, false))
                        .Header(t["Redesign_Weekday"]).MinWidth(200).AutomationName(t["Redesign_Weekday"])
                        .AutomationId("AutomationEditorWeekday"));
                    children.Add(AutomationsVisuals.ErrorText(err(CronFormField.CalendarDay), "AutomationEditorWeekdayError"));
                }
                children.Add(AutomationsVisuals.ErrorText(err(CronFormField.RunTime), "AutomationEditorTimeError"));
                break;
            }
        }

        // Marked as a polite live region so screen readers hear schedule changes. An incomplete
        // schedule shows placeholder text in the secondary colour.
        string? preview = SchedulePreview(t, form);
        var tone = AutomationsVisuals.Kind(form.ScheduleKind);
        children.Add(Border(HStack(8, AutomationsVisuals.Glyph(tone.Glyph, 14, tone.Brush),
                    TextBlock(preview ?? t["Schedule_Incomplete"]).FontSize(13).FontWeight(FontWeights.SemiBold)
                        .TextWrapping(TextWrapping.WrapWholeWords).Foreground(
                        preview is null ? Theme.SecondaryText : Theme.PrimaryText)))
                .Padding(12, 8).CornerRadius(8).Background(tone.Fill).BorderBrush(Theme.Ref("AutomationsTileStrokeBrush")).BorderThickness(1)
                .AutomationId("AutomationEditorScheduleSummary").LiveRegion(AutomationLiveSetting.Polite));
        children.Add(AutomationsVisuals.Secondary(t["Redesign_ExactNextOnSave"]));
        return Section(t["Section_Schedule"], children.ToArray());
    }

    /// <summary>
    /// A locked payload is shown read-only in monospace with a web-managed note; otherwise a
    /// required multiline prompt is edited.
    /// </summary>
    private static Element RenderAction(AutomationsHost host, CronJobForm form, Action<Func<CronJobForm, CronJobForm>, bool> update,
        Func<CronFormField, string?> err, CronJob? source)
    {
        AutomationsText t = host.Text;
        string payloadField = t.PayloadField(form.PayloadKind);
        var children = new List<Element?>();
        if (form.PayloadLocked)
        {
            children.Add(Border(TextBlock(form.PayloadText).FontFamily("Cascadia Mono, Consolas").FontSize(13)
                        .TextWrapping(TextWrapping.Wrap).IsTextSelectionEnabled(true)).Padding(12).CornerRadius(6)
                .Background(Theme.SubtleFill).AutomationName(payloadField)
                .AutomationId("AutomationEditorLockedPayload"));
            children.Add(WebManagedNote(host, t["Payload_WebManaged"], source?.Id, "AutomationEditorWebPayload"));
        }
        else
            children.Add(Field(Text(t.Format("Designer_RequiredField", payloadField), form.PayloadText, value =>
                update(f => f with { PayloadText = value }, false), "AutomationEditorPrompt",
                multiline: true), err(CronFormField.Prompt)));
        // A session target that is not one of the two known values is appended as an extra,
        // selected label. Picking that label is ignored, so the unknown value stays until a known
        // target is chosen. Session changes pass true to Normalize.
        string[] targets = ["isolated", "main"];
        var labels = targets.Select(t.SessionTarget).ToList();
        int selected = Array.IndexOf(targets, form.SessionTarget);
        if (selected < 0)
        {
            labels.Add(t.SessionTarget(form.SessionTarget));
            selected = labels.Count - 1;
        }
        children.Add(Choice(t["Field_Session"], [.. labels], selected, index =>
        {
            if (index < targets.Length)
                update(f => f with { SessionTarget = targets[index] }, true);
        }, "AutomationEditorSession"));
        children.Add(AutomationsVisuals.Secondary(t["Help_Session"]));
        return Section(payloadField, children.ToArray());
    }

    /// <summary>
    /// Values are trimmed, and null or empty ones are dropped, then deduplicated and sorted
    /// ordinally; " a", "a", null and "" give just "a".
    /// </summary>
    private static string[] SavedTargets(IEnumerable<CronJob> jobs) =>
        jobs.Select(j => j.Delivery?.To?.Trim()).OfType<string>()
            .Where(to => to.Length > 0).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();

    private static Element RenderDelivery(AutomationsHost host, CronJobForm form, CronJob? source,
        Action<Func<CronJobForm, CronJobForm>, bool> update, Func<CronFormField, string?> err, string[] savedTargets)
    {
        AutomationsText t = host.Text;
        // Web-managed delivery is shown read-only: the target, or the owner label when it is
        // "owner", plus the web-managed note.
        if (form.HasWebManagedDelivery(source))
            return Section(t["Section_Delivery"],
                AutomationsVisuals.Secondary(form.DeliveryTarget == "owner"
                    ? t["Destination_Owner"] : form.DeliveryTarget),
                WebManaged());
        var modes = new List<string?> { "none", "announce", "webhook" };
        var labels = modes.Select(t.DeliveryMode).ToList();
        // An empty or unlisted mode gets a placeholder at index 0 whose mode is "". The handler
        // ignores that entry, so choosing it leaves the saved mode as it is. The placeholder's
        // wording depends on KeepSavedDelivery.
        int selected = string.IsNullOrEmpty(form.DeliveryMode) ? -1 : modes.IndexOf(form.DeliveryMode);
        if (selected < 0)
        {
            labels.Insert(0, form.KeepSavedDelivery ? t["DeliveryMode_KeepSaved"] : t["DeliveryMode_Choose"]);
            modes.Insert(0, "");
            selected = 0;
        }
        var children = new List<Element?>
        {
            Field(Choice(t["Field_DeliveryMode"], [.. labels], selected, index =>
            {
                if (modes[index]!.Length > 0)
                    update(f => f with { DeliveryMode = modes[index] }, false);
            }, "AutomationEditorDeliveryMode"), err(CronFormField.DeliveryMode),
                form.SupportsAnnounce ? t["Help_Delivery"] : t["Help_DeliveryNoAnnounce"])
        };
        if (form.DeliveryMode == "announce")
        {
            children.Add(WebManaged());
            // The channel box shows "" for "last", and a blank entry is stored as "last", so the
            // two are interchangeable in this field.
            children.Add(Row(
                Field(Text(t["Field_Channel"], form.DeliveryChannel == "last" ? "" : form.DeliveryChannel ?? "",
                    value => update(f => f with { DeliveryChannel = string.IsNullOrWhiteSpace(value) ? "last" : value }, false),
                    "AutomationEditorChannel", t["Placeholder_ChannelLast"]), null, t["Help_Channel"]),
                Field(Suggest(t["Field_To"], form.DeliveryTo, savedTargets,
                    value => update(f => f with { DeliveryTo = value }, false), "AutomationEditorTo", t["Placeholder_To"]),
                    err(CronFormField.DeliveryTo), t["Help_ToSaved"])));
        }
        else if (form.DeliveryMode == "webhook")
            children.Add(Field(Text(t["Field_WebhookUrl"], form.DeliveryTo,
                value => update(f => f with { DeliveryTo = value }, false), "AutomationEditorWebhook"), err(CronFormField.DeliveryTo), t["Help_Webhook"]));
        return Section(t["Section_Delivery"], children.ToArray());

        // For a new job source is null, so OpenWeb receives a null id.
        Element WebManaged() => (InfoBar(null, t.FormError(CronFormError.DeliveryWebManaged))
            with { IsClosable = false, ActionButtonContent = t["OpenInWeb"],
                    OnActionButtonClick = () => host.OpenWeb(source?.Id) })
            .AutomationId("AutomationEditorDeliveryWebManaged");

    }

    /// <summary>
    /// Takes only the calendar date of the given value, ignoring its offset, and adds the time. It
    /// then applies the local zone's offset for that wall-clock moment, so daylight-saving rules
    /// for that day are honoured. A time of a day or more rolls into later days through Add. A null
    /// date gives null.
    /// </summary>
    private static DateTimeOffset? Combine(DateTimeOffset? date, TimeSpan time)
    {
        if (date is not { } value) return null;
        var wall = new DateTime(value.Year, value.Month, value.Day).Add(time);
        return new DateTimeOffset(wall, TimeZoneInfo.Local.GetUtcOffset(wall));
    }

    /// <summary>
    /// Collects zone ids as IANA names, sorted ordinally and seeded with "UTC". Windows ids are
    /// converted; ids that already contain '/' are kept as they are; others are dropped. The set
    /// merges several Windows zones that map to the same IANA id.
    /// </summary>
    private static string[] LoadTimeZones()
    {
        var ids = new SortedSet<string>(StringComparer.Ordinal) { "UTC" };
        foreach (var zone in TimeZoneInfo.GetSystemTimeZones())
        {
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana) && !string.IsNullOrEmpty(iana))
                ids.Add(iana);
            else if (zone.Id.Contains('/'))
                ids.Add(zone.Id);
        }

        return [.. ids];
    }

    /// <summary>
    /// Uses the same rule for the local zone: its IANA conversion, otherwise its id if that
    /// contains '/', otherwise null.
    /// </summary>
    private static string? LoadLocalTimeZone()
    {
        string id = TimeZoneInfo.Local.Id;
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana) && !string.IsNullOrEmpty(iana))
            return iana;
        return id.Contains('/') ? id : null;
    }
}
