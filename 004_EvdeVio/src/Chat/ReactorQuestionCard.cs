/*
 * Renders a card that walks the user through the questions of one request, one at a time, and
 * sends all answers together through the coordinator passed in props. Per-question drafts live in
 * a ref dictionary that is edited in place, so each edit bumps a revision state to force a new
 * render. Render seeds drafts from default answers, clamps the current index, and builds a
 * heading, an option or free-text body, and Back/Skip/Next buttons. It then attaches a preview key
 * handler for arrow, digit and Ctrl+Enter shortcuts. A mounted ref stops async callbacks from
 * setting state after the card is torn down.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using SelvaVia.Shared;

namespace EvdeVio.Chat;

/// <summary>Compact structured question card for Reactor chat.</summary>
internal sealed class ReactorQuestionCard : Component<ReactorQuestionCardProps>
{
    public override Element Render()
    {
        var props = Props;
        var request = props.Prompt.Request;
        // Drafts are keyed by question id with ordinal comparison and kept across renders, so
        // edits survive until unmount.
        var drafts = UseRef(new Dictionary<string, ChatQuestionDraft>(StringComparer.Ordinal));
        // Only used to force a render after drafts change in place; its value carries no other
        // meaning.
        var (revision, setRevision) = UseState(0);
        var (currentIndex, setCurrentIndex) = UseState(0, false);
        var (error, setError) = UseState<string?>(null);
        // Read by the async submit and link callbacks so they skip setError once the component has
        // unmounted.
        var mounted = UseRef(true);
        var freeInput = UseRef<Control?>(null);
        // Maps each radio button's automation id to its live control so arrow-key navigation can
        // move focus to the newly selected option.
        var optionControls = UseRef(new Dictionary<string, Control>(StringComparer.Ordinal));
        // Empty dependency list makes this run once on mount; the cleanup marks the card unmounted
        // and drops drafts and control references.
        UseEffect(() =>
        {
            mounted.Current = true;
            return () =>
            {
                mounted.Current = false;
                drafts.Current.Clear();
                optionControls.Current.Clear();
            };
        }, []);

        // Seeds drafts only for ids not seen yet, so user edits are not reset on re-render. A
        // default that equals an option value becomes a selection; any other default is appended
        // to FreeText on its own line. The Where drops the empty starting text so no leading
        // newline appears. Defaults ["a","x","y"] with an option "a" give Selected {a} and
        // FreeText "x\ny".
        foreach (var entry in request.Questions)
        {
            if (drafts.Current.ContainsKey(entry.Id)) continue;
            var initial = new ChatQuestionDraft();
            foreach (var answer in entry.DefaultAnswers)
            {
                if (entry.Options.Any(option => option.Value == answer))
                    initial.Selected.Add(answer);
                else initial.FreeText = string.Join("\n", new[] { initial.FreeText, answer }.Where(text => text.Length > 0));
            }
            drafts.Current.Add(entry.Id, initial);
        }
        // Collects answers for every question in the request, not just the visible one; the
        // seeding loop above guarantees each id has a draft.
        Dictionary<string, string[]> Answers() => request.Questions.ToDictionary(
            item => item.Id,
            item => drafts.Current[item.Id].Answers(item),
            StringComparer.Ordinal);
        // Only ArgumentException from Validate counts as invalid; any other exception propagates
        // out of Render.
        bool ValidAnswers()
        {
            try
            {
                ChatQuestionDraft.Validate(request, Answers());
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
        // Keeps the stored index in range when the request has fewer questions, for example index
        // 3 with two questions becomes 1.
        currentIndex = Math.Min(currentIndex, request.Questions.Count - 1);
        var question = request.Questions[currentIndex];
        var draft = drafts.Current[question.Id];
        // Inputs are locked while disconnected, while a submit is in flight, or while the prompt
        // status must be refreshed.
        var enabled = props.Connected && !props.Prompt.Submitting && !props.Prompt.NeedsRefresh;
        var canSubmit = ValidAnswers();
        var last = currentIndex == request.Questions.Count - 1;
        // A question needing web controls can never be advanced from here; otherwise it needs at
        // least one answer unless empty answers are allowed.
        bool Advanceable() => !question.RequiresWebControl && (question.AllowEmpty || draft.Answers(question).Length > 0);
        // A cancel sends null in place of answers. Failures show a retry message only while
        // mounted. The finally block always wipes free text of secret questions, whether the send
        // worked or not, then bumps the revision so the cleared inputs re-render.
        async System.Threading.Tasks.Task Submit(bool cancel)
        {
            setError(null);
            try { await props.Coordinator.SubmitAsync(props.SessionKey, props.AgentId, request.Id, cancel ? null : Answers()); }
            catch (Exception)
            {
                if (mounted.Current) setError(L("Chat_Questions_SendFailed", "Could not submit your answer. Try again."));
            }
            finally
            {
                foreach (var secret in request.Questions.Where(item => item.IsSecret))
                    if (drafts.Current.TryGetValue(secret.Id, out var secretDraft)) secretDraft.FreeText = "";
                if (mounted.Current) setRevision(revision + 1);
            }
        }
        // Moves to the next question, or on the last one submits, but only when the whole request
        // validates.
        void Next()
        {
            if (!enabled || !Advanceable()) return;
            if (!last) setCurrentIndex(currentIndex + 1); else if (ValidAnswers()) _ = Submit(false);
        }
        // For single-select questions, any earlier choice and the free text are cleared first, so
        // exactly one answer remains. Choosing an option there also auto-advances unless this is
        // the last question or the caller passes advance false, as arrow-key navigation does.
        void Select(int index, bool selected, bool advance = true)
        {
            if (!enabled) return;
            var option = question.Options[index];
            if (!question.MultiSelect) { draft.Selected.Clear(); draft.FreeText = ""; }
            if (selected) draft.Selected.Add(option.Value); else draft.Selected.Remove(option.Value);
            setRevision(revision + 1);
            if (advance && selected && !question.MultiSelect && !last) setCurrentIndex(currentIndex + 1);
        }
        // In single-select questions, typing non-blank text drops the chosen option, keeping
        // option and text exclusive; multi-select keeps both.
        void SetFreeText(string text)
        {
            draft.FreeText = text;
            if (!question.MultiSelect && !string.IsNullOrWhiteSpace(text)) draft.Selected.Clear();
            setRevision(revision + 1);
        }
        void ToggleCollapsed() => props.OnCollapsed(!props.Collapsed);
        var questionText = question.Text;
        // When collapsed the heading shows the question text itself; when expanded the full text
        // is in the body. The request pager appears only with more than one pending request, and
        // the progress reads like "2/5".
        var heading = Factories.Grid(
                [GridSize.Star(1), GridSize.Auto, GridSize.Auto, GridSize.Auto], [GridSize.Auto],
                Factories.TextBlock(props.Collapsed ? questionText : L("Chat_Questions_Waiting", "Waiting for your answer"))
                    .Set(ChatVisuals.StylePrimaryText).FontSize(12).FontWeight(FontWeights.SemiBold)
                    .VAlign(VerticalAlignment.Center).TextTrimming(TextTrimming.CharacterEllipsis)
                    .LiveRegion(AutomationLiveSetting.Polite),
                props.RequestCount > 1
                    ? Factories.HStack(2, QuietButton("‹", L("Chat_Questions_PreviousRequest", "Previous request"), props.PreviousRequest),
                        Factories.TextBlock($"{props.RequestIndex}/{props.RequestCount}").Set(ChatVisuals.StyleSecondaryText).FontSize(12),
                        QuietButton("›", L("Chat_Questions_NextRequest", "Next request"), props.NextRequest)).Grid(column: 1)
                    : Factories.Empty(),
                Factories.TextBlock($"{currentIndex + 1}/{request.Questions.Count}").FontSize(12).Set(ChatVisuals.StyleSecondaryText)
                    .Margin(8, 0).VAlign(VerticalAlignment.Center).Grid(column: 2)
                    .AutomationId($"ChatQuestionProgress_{request.Id}"),
                QuietButton(props.Collapsed ? "\uE70D" : "\uE70E", props.Collapsed ? L("Chat_Questions_Expand", "Expand question") : L("Chat_Questions_Collapse", "Collapse question"), ToggleCollapsed)
                    .FontFamily(EvdeVio.Helpers.FluentIconCatalog.SymbolThemeFontFamily).Size(28, 28).Grid(column: 3)
                    .AutomationId($"ChatQuestionCollapse_{request.Id}")
            );
        // The prompt text is always first in the body; later blocks are appended in display order.
        var body = new List<Element>
        {
            Factories.TextBlock(question.Text).FontSize(14).FontWeight(FontWeights.SemiBold)
                .Set(ChatVisuals.StylePrimaryText)
                .TextWrapping(TextWrapping.Wrap).IsTextSelectionEnabled()
                .AutomationId($"ChatQuestionPrompt_{request.Id}")
        };
        // Questions needing resource selection or secret-store controls show a notice and no
        // inputs, matching Advanceable, which blocks them.
        if (question.RequiresWebControl)
            body.Add(Factories.TextBlock(L("Chat_Questions_WebRequired", "Open web chat to answer this question. It requires resource selection or secret-store controls."))
                .Set(ChatVisuals.StylePrimaryText).TextWrapping(TextWrapping.Wrap));
        else
        {
            var options = new List<Element>();
            for (var index = 0; index < question.Options.Count; index++)
            {
                var option = question.Options[index];
                // The for-loop variable is shared by every closure, so each lambda needs its own
                // copy of the index.
                var capturedIndex = index;
                var accessibleName = string.IsNullOrWhiteSpace(option.Description) ? option.Label : $"{option.Label}. {option.Description}";
                var optionId = $"ChatQuestionOption_{question.Id}_{index}";
                // Multi-select uses checkboxes; single-select uses radio buttons grouped by
                // request and question id. A radio check while an arrow key is down passes advance
                // false, so arrow browsing does not jump to the next question.
                options.Add(question.MultiSelect
                    ? Factories.CheckBox(draft.Selected.Contains(option.Value), value => Select(capturedIndex, value),
                            option.Label)
                            .Set(control => SetOptionContent(control, option, capturedIndex, false))
                        .IsEnabled(enabled)
                        .AutomationName(accessibleName)
                        .AutomationId(optionId)
                        : Factories.RadioButton(option.Label, draft.Selected.Contains(option.Value), value =>
                        { if (value) Select(capturedIndex, true, !KeyDown(global::Windows.System.VirtualKey.Left) && !KeyDown(global::Windows.System.VirtualKey.Right) &&
                                !KeyDown(global::Windows.System.VirtualKey.Up) && !KeyDown(global::Windows.System.VirtualKey.Down)); }, $"{request.Id}_{question.Id}")
                            .Set(control =>
                            {
                                SetOptionContent(control, option, capturedIndex, true);
                                // Records the control so the arrow-key handler can focus it by id.
                                optionControls.Current[optionId] = control;
                            })
                        .IsEnabled(enabled)
                        .AutomationName(accessibleName)
                        .AutomationId(optionId));
            }
            if (options.Count > 0)
                body.Add(Factories.VStack(7, options.ToArray()));
            // Free text is offered as an "other" answer, or as the only input when there are no
            // options.
            if (question.AllowOther || question.Options.Count == 0)
            {
                var placeholder = question.Options.Count > 0 ? L("Chat_Questions_OtherPlaceholder", "Type your own answer here") : L("Chat_Questions_Answer", "Your answer");
                var answerName = L("Chat_Questions_Answer", "Your answer");
                // Secret questions use a password box without multiline or length settings. Either
                // control is stored in freeInput while mounted so a digit shortcut can focus it.
                Element other = !question.IsSecret
                    ? Factories.TextBox(draft.FreeText, SetFreeText, placeholder, null).AcceptsReturn(true).MaxLength(4096)
                        .TextWrapping(TextWrapping.Wrap).MaxHeight(160).IsEnabled(enabled)
                        .Set(control => ChatVisuals.StyleQuestionInput(control, question.Options.Count > 0))
                        .OnMount(control => freeInput.Current = control as Control)
                        .OnUnmount(_ => freeInput.Current = null)
                        .AutomationName(answerName).AutomationId($"ChatQuestionInput_{question.Id}")
                    : Factories.PasswordBox(draft.FreeText, SetFreeText, placeholder)
                        .IsEnabled(enabled)
                        .OnMount(control => freeInput.Current = control as Control)
                        .OnUnmount(_ => freeInput.Current = null)
                        .AutomationName(answerName).AutomationId($"ChatQuestionInput_{question.Id}");
                // With options present, the input is wrapped as an extra option row showing a
                // check when text is entered and the next shortcut digit. With three options it
                // shows "4", matching the key handler's optionIndex == Count case; from nine
                // options on, no digit is shown.
                body.Add(question.Options.Count == 0 ? other : Factories
                    .Border(Factories.Grid([GridSize.Auto, GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
                        Factories.Border(Factories.TextBlock(draft.FreeText.Length > 0 ? "✓" : "").FontSize(11).Center()
                            .Set(ChatVisuals.StylePrimaryText)).Size(16, 16).CornerRadius(4).BorderThickness(1)
                            .Set(ChatVisuals.StyleQuestionOption).Margin(0, 0, 9, 0).VAlign(VerticalAlignment.Center),
                        other.Grid(column: 1),
                        Factories.TextBlock(question.Options.Count < 9 ? $"{question.Options.Count + 1}" : "").FontSize(12).VAlign(VerticalAlignment.Center).Margin(9, 0, 0, 0)
                            .Set(ChatVisuals.StyleSecondaryText).Grid(column: 2)))
                    .Padding(11, 6, 11, 6).CornerRadius(11).BorderThickness(1)
                    .Set(ChatVisuals.StyleQuestionOption));
                // The multiline hint is left out for secret input, which is a password box without
                // AcceptsReturn.
                if (!question.IsSecret)
                    body.Add(Factories.TextBlock(L("Chat_Questions_KeyboardHint", "Enter adds a line / Ctrl+Enter to continue")).FontSize(11)
                        .Set(ChatVisuals.StyleSecondaryText).TextWrapping(TextWrapping.Wrap));
            }
        }
        if (question.HasUnavailableLink)
            body.Add(Factories.TextBlock(L("Chat_Questions_LinkFailed", "The question link could not be opened.")).Set(ChatVisuals.StylePrimaryText).TextWrapping(TextWrapping.Wrap));
        // An unlaunched link and a thrown exception, such as an invalid Uri string, both show the
        // same link failure message.
        var url = question.Url;
        if (url != null)
            body.Add(Factories.Button(L("Chat_Questions_OpenLink", "Open question link"), async () =>
            {
                try
                {
                    if (!await global::Windows.System.Launcher.LaunchUriAsync(new Uri(url)))
                        setError(L("Chat_Questions_LinkFailed", "The question link could not be opened."));
                }
                catch (Exception) { if (mounted.Current) setError(L("Chat_Questions_LinkFailed", "The question link could not be opened.")); }
            }).HAlign(HorizontalAlignment.Left).AutomationName(L("Chat_Questions_OpenLink", "Open question link")));
        // An error on the prompt itself wins over the card's local submit or link error.
        var routeError = props.Prompt.Error ?? error;
        // The "checking" notice is shown only when no error is already being reported.
        if (!props.Connected)
            body.Add(Factories.TextBlock(L("Chat_Questions_Reconnect", "Reconnect to try again.")).Set(ChatVisuals.StylePrimaryText).TextWrapping(TextWrapping.Wrap)
                .LiveRegion(AutomationLiveSetting.Polite));
        else if (props.Prompt.NeedsRefresh && routeError == null)
            body.Add(Factories.TextBlock(L("Chat_Questions_Checking", "Checking question status.")).Set(ChatVisuals.StylePrimaryText).TextWrapping(TextWrapping.Wrap)
                .LiveRegion(AutomationLiveSetting.Polite));
        if (routeError != null)
            body.Add(Factories.TextBlock(ReactorQuestionPanel.ErrorText(routeError)).Set(ChatVisuals.StylePrimaryText).TextWrapping(TextWrapping.Wrap)
                .LiveRegion(AutomationLiveSetting.Polite));
        // Back appears after the first question. Skip cancels the whole request. The main button
        // submits on the last question and needs the full request to validate there; before that
        // it only needs the current question to be advanceable.
        body.Add(Factories.Grid([GridSize.Star(1), GridSize.Auto], [GridSize.Auto],
            currentIndex > 0 ? QuietButton(L("Chat_Questions_Back", "Back"), L("Chat_Questions_Back", "Back"), () => setCurrentIndex(currentIndex - 1)).IsEnabled(enabled).HAlign(HorizontalAlignment.Left).AutomationId($"ChatQuestionBack_{request.Id}") : Factories.Empty(),
            Factories.HStack(8,
                QuietButton(L("Chat_Questions_Skip", "Skip"), L("Chat_Questions_Cancel", "Cancel question"), () => _ = Submit(true)).IsEnabled(enabled)
                    .AutomationId($"ChatQuestionCancel_{request.Id}"),
                Factories.Button(props.Prompt.Submitting ? L("Chat_Questions_Submitting", "Submitting...") : last ? L("Chat_Questions_SubmitShort", "Submit") : L("Chat_Questions_Next", "Next"), Next)
                    .Set(ChatVisuals.StyleQuestionSubmit).FontSize(12).Padding(12, 6, 12, 6).MinHeight(30)
                    .IsEnabled(enabled && (last ? canSubmit : Advanceable()))
                    .AutomationId($"ChatQuestionSubmit_{request.Id}")
                    .AutomationName(last ? L("Chat_Questions_Submit", "Submit answer") : L("Chat_Questions_Next", "Next"))
            ).Grid(column: 1)));
        return ChatVisuals.ThemedCorner(Factories.Border(Factories.VStack(12, new Element[]
        {
            heading,
            Factories.VStack(12, body.ToArray()).IsVisible(!props.Collapsed)
        })).Padding(14), 20).BorderThickness(1).Set(ChatVisuals.StyleQuestionCard)
                .AutomationId($"ChatQuestion_{request.Id}").OnPreviewKeyDown((_, args) =>
                {
                    // Shortcuts are ignored when inputs are locked or the body is hidden, and Alt
                    // or Shift combinations pass through untouched.
                    if (!enabled || props.Collapsed) return;
                    if (KeyDown(global::Windows.System.VirtualKey.Menu) || KeyDown(global::Windows.System.VirtualKey.Shift)) return;
                    var textElement = FindAncestor<TextBox>(args.OriginalSource as DependencyObject) != null ||
                        FindAncestor<PasswordBox>(args.OriginalSource as DependencyObject) != null;
                    // The `is ... or ...` pattern binds tighter than &&, so this means an
                    // unmodified arrow key whose source sits inside a radio button.
                    if (!KeyDown(global::Windows.System.VirtualKey.Control) &&
                        args.Key is global::Windows.System.VirtualKey.Left or global::Windows.System.VirtualKey.Right or
                            global::Windows.System.VirtualKey.Up or global::Windows.System.VirtualKey.Down &&
                        FindAncestor<RadioButton>(args.OriginalSource as DependencyObject) is RadioButton radio)
                    {
                        // The option index is read back from the automation id set when the radios
                        // were built, and it is range-checked against the current question.
                        var optionPrefix = $"ChatQuestionOption_{question.Id}_";
                        var id = AutomationProperties.GetAutomationId(radio);
                        if (id.StartsWith(optionPrefix, StringComparison.Ordinal) &&
                            int.TryParse(id.AsSpan(optionPrefix.Length), out var optionIndex) &&
                            optionIndex >= 0 && optionIndex < question.Options.Count)
                        {
                            // Marking the event handled replaces the default radio navigation with
                            // the card's own wrap-around selection.
                            args.Handled = true;
                            var direction = args.Key is global::Windows.System.VirtualKey.Left or global::Windows.System.VirtualKey.Up
                                ? -1
                                : 1;
                            // Wraps around the option list: with four options, Left on index 0
                            // gives (0 - 1 + 4) % 4 = 3, and Right on index 3 gives 0.
                            var nextIndex = (optionIndex + direction + question.Options.Count) % question.Options.Count;
                            Select(nextIndex, true, false);
                            optionControls.Current[optionPrefix + nextIndex].Focus(FocusState.Programmatic);
                            return;
                        }
                    }
                    // Ctrl+Enter advances only from a text input or a toggle (radio/checkbox), but
                    // returns either way so it never reaches the digit handling.
                    if (args.Key == global::Windows.System.VirtualKey.Enter && KeyDown(global::Windows.System.VirtualKey.Control))
                    {
                        if (textElement || FindAncestor<Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>(args.OriginalSource as DependencyObject) != null) { args.Handled = true; Next(); }
                        return;
                    }
                    // Digits 1 to 9 pick options only outside text inputs, so typing numbers into
                    // an answer is unaffected. Number3 maps to index 2.
                    if (!textElement && !KeyDown(global::Windows.System.VirtualKey.Control) &&
                        args.Key >= global::Windows.System.VirtualKey.Number1 && args.Key <= global::Windows.System.VirtualKey.Number9)
                    {
                        var optionIndex = (int)args.Key - (int)global::Windows.System.VirtualKey.Number1;
                        if (optionIndex < question.Options.Count)
                        {
                            args.Handled = true;
                            // Single-select always selects; multi-select toggles the option's
                            // current state.
                            Select(optionIndex, !question.MultiSelect || !draft.Selected.Contains(question.Options[optionIndex].Value));
                        }
                        else if (optionIndex == question.Options.Count && question.AllowOther)
                        {
                            args.Handled = true; freeInput.Current?.Focus(FocusState.Programmatic);
                        }
                    }
                });
    }
    /// <summary>
    /// Reads the live key state for the current thread; Render uses it both for modifier checks and
    /// to tell arrow-driven radio checks from clicks.
    /// </summary>
    private static bool KeyDown(global::Windows.System.VirtualKey key) => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(global::Windows.UI.Core.CoreVirtualKeyStates.Down);
    /// <summary>
    /// Checks the element itself first, then walks visual parents until a match of type T or the
    /// root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        for (; element != null; element = VisualTreeHelper.GetParent(element))
            if (element is T match) return match;
        return null;
    }
    /// <summary>
    /// Shared styling for the card's low-emphasis buttons; name becomes the accessible name, so
    /// icon glyphs still get readable labels.
    /// </summary>
    private static ButtonElement QuietButton(string text, string name, System.Action action) =>
        Factories.Button(text, action).Set(ChatVisuals.StyleQuestionQuietButton).FontSize(12).Padding(8, 6, 8, 6)
            .MinHeight(30).AutomationName(name);
    /// <summary>
    /// Builds the label/description/shortcut grid only once per control and later just updates its
    /// texts, so re-renders reuse it. Local brush values are cleared so the shared option style
    /// decides the colors.
    /// </summary>
    static void SetOptionContent(ContentControl control, GatewayQuestionOption option, int index, bool radio)
    {
        control.Style = (Style)Application.Current.Resources["ChatQuestionOptionStyle"];
        control.ClearValue(Control.BackgroundProperty);
        control.ClearValue(Control.BorderBrushProperty);
        control.ClearValue(Control.ForegroundProperty);
        control.CornerRadius = new CornerRadius(radio ? 8 : 4);
        control.HorizontalAlignment = HorizontalAlignment.Stretch;
        control.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        if (control.Content is not Grid grid)
        {
            grid = new Grid { ColumnSpacing = 9 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var labels = new StackPanel { Spacing = 2 };
            var text = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            var description = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
            ChatVisuals.StylePrimaryText(text);
            ChatVisuals.StyleSecondaryText(description);
            labels.Children.Add(text);
            labels.Children.Add(description);
            grid.Children.Add(labels);
            var key = new TextBlock { FontSize = 12, MinWidth = 18, VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center };
            ChatVisuals.StyleSecondaryText(key);
            Grid.SetColumn(key, 1);
            // The shortcut digit is hidden from assistive technology, since the automation name
            // already carries label and description.
            AutomationProperties.SetAccessibilityView(key, AccessibilityView.Raw);
            grid.Children.Add(key);
            control.Content = grid;
        }
        // Relies on the layout built above: the label stack is child 0 and the shortcut text is
        // child 1.
        var first = (StackPanel)grid.Children[0];
        ((TextBlock)first.Children[0]).Text = option.Label;
        var descriptionElement = (TextBlock)first.Children[1];
        descriptionElement.Text = option.Description ?? "";
        descriptionElement.Visibility = string.IsNullOrWhiteSpace(option.Description) ? Visibility.Collapsed : Visibility.Visible;
        ((TextBlock)grid.Children[1]).Text = index < 9 ? $"{index + 1}" : "";
    }
    /// <summary>
    /// All card strings resolve through the panel's lookup, with the given English text as
    /// fallback.
    /// </summary>
    static string L(string key, string fallback) => ReactorQuestionPanel.L(key, fallback);
}
