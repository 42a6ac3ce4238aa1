/*
 * Renders the transient assistant conversation as a column of cards inside a height-capped scroll
 * viewer. The column can hold a loading row, a question card, a step card, a hidden-value input, a
 * notice bar and a status line. Render subscribes to the conversation's Changed event and re-reads
 * a snapshot each time, so every card is derived from that snapshot plus a little local view
 * state. That local state is reset whenever the active step or question changes. Buttons call the
 * conversation's async methods without awaiting them, and most are enabled only in the Ready
 * phase. A live region that stays mounted announces notices and fresh assistant replies through
 * the dispatcher queue.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Hooks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SelvaVia.Shared;
using EvdeVio.Helpers;

namespace EvdeVio.Chat;

/// <summary>
/// The Reactor presentation of the transient Ask SelvaVia conversation.
/// It owns only view state (the draft secret, picked options and link status);
/// the conversation owns every operation and the remote system-agent session.
/// </summary>
internal sealed class ReactorAskSelvaViaCards : Component<ReactorAskSelvaViaCardsProps>
{
    /// <summary>
    /// Also used as the corner radius of the 32-pixel send button, where a radius of 16 makes the
    /// button a circle.
    /// </summary>
    private const double SpinnerSize = 16;

    public override Element Render()
    {
        AskSelvaViaConversation conversation = Props.Conversation;
        // The first snapshot is read synchronously, so the very first render already reflects the
        // conversation instead of an empty state.
        var (snapshot, setSnapshot) = UseState(conversation.Snapshot(), true);
        var (secret, setSecret) = UseState(string.Empty);
        // Holds the option indexes ticked on a Multi step. It is seeded from the step's initial
        // picks and replaced, never mutated, by the checkbox handlers.
        var (picked, setPicked) = UseState(AskSelvaViaConversation.InitialPicks(snapshot.Step));
        var (linkFailed, setLinkFailed) = UseState(false);

        // Captured once on the rendering thread so the effects can queue announcements later. If
        // that thread has no dispatcher, the value is null and announcements are silently skipped.
        Ref<DispatcherQueue?> dispatcher = UseRef(DispatcherQueue.GetForCurrentThread());
        AnnounceHandle announce = UseAnnounce();

        UseEffect(() =>
        {
            // The Changed event only triggers a fresh Snapshot() read; no data is taken from the
            // event arguments.
            void Changed(object? _, EventArgs args) => setSnapshot(conversation.Snapshot());
            conversation.Changed += Changed;
            // Re-reads the snapshot right after subscribing, so a change raised between the
            // initial UseState read and the subscription is not lost.
            setSnapshot(conversation.Snapshot());
            // Unsubscribes on cleanup. Because the effect depends on the conversation, a new
            // conversation instance gets a fresh subscription and the old one is released.
            return () => conversation.Changed -= Changed;
        }, conversation);

        // Identifies the current prompt: the step id wins over the question id, and the key is
        // empty when neither exists. For example, moving from step "a" to a question "q" changes
        // the key from "a" to "q" and triggers the reset below.
        string stepKey = snapshot.Step?.Id ?? snapshot.Question?.Id ?? string.Empty;
        UseEffect(() =>
        {
            // Clears ticked options, the link-failure message and any typed hidden value, so
            // nothing carries over from one prompt to the next.
            setPicked(AskSelvaViaConversation.InitialPicks(snapshot.Step));
            setLinkFailed(false);
            setSecret(string.Empty);
            return () => { };
        }, stepKey);

        AskSelvaViaEntry? lastReply = snapshot.Entries.LastOrDefault();
        // Only a live assistant reply at the end of the list counts. A trailing user echo or a
        // history entry yields null, so loading history does not announce old replies.
        lastReply = lastReply is { Kind: AskSelvaViaEntryKind.Assistant, IsHistory: false } ? lastReply : null;
        // Keyed on the notice and the last reply id, using 0 when there is none, so re-rendering
        // with the same notice and reply never repeats an announcement.
        UseEffect(() =>
        {
            var cancelled = false;
            // A notice takes precedence over the reply text when both are present.
            string? message = NoticeTitle(snapshot) ?? lastReply?.Text;
            if (!string.IsNullOrWhiteSpace(message))
            {
                // Unavailable, not-sent and failed notices interrupt the screen reader.
                // Reply-unknown and session-restarted notices, as well as replies, are announced
                // politely.
                bool assertive = snapshot.Notice is AskSelvaViaNotice.AiUnavailable
                    or AskSelvaViaNotice.NotSent or AskSelvaViaNotice.Failed;
                // The announcement is queued rather than made inline so it runs after the current
                // render pass.
                dispatcher.Current?.TryEnqueue(() =>
                {
                    if (!cancelled) announce.Announce(message, assertive);
                });
            }

            // If the dependencies change before the queued callback runs, the cleanup marks it
            // cancelled and the stale message is dropped.
            return () => cancelled = true;
        }, snapshot.Notice, lastReply?.Id ?? 0L);

        // Gates every answer, choice, confirm, continue and cancel command; only Open Control UI
        // and Copy code ignore it.
        bool ready = snapshot.Phase == AskSelvaViaPhase.Ready;
        var content = new List<Element>();

        // The spinner covers the initial load, and also the wait for the first reply when nothing
        // is on screen yet.
        if (snapshot.Phase == AskSelvaViaPhase.Loading
            || (snapshot.Phase == AskSelvaViaPhase.Thinking && snapshot.Entries.Count == 0))
        {
            content.Add(Busy(L("AskSelvaVia_Loading", "Loading the conversation…")).WithKey("busy"));
        }

        SystemAgentChatQuestion? question = snapshot.Question;
        if (question is not null)
        {
            content.Add(QuestionCard(conversation, question, ready).WithKey($"question-{question.Id}"));
        }

        SystemAgentChatStep? step = snapshot.Step;
        if (step is not null)
        {
            // Keyed by step id, so a new step mounts a fresh card rather than reusing the previous
            // one's controls.
            content.Add(StepCard(conversation, snapshot, step, ready,
                    picked, setPicked, linkFailed, setLinkFailed, Props.OnOpenControlUi)
                .WithKey($"step-{step.Id}"));
        }

        if (AskSelvaViaChatDataProvider.ShowsSecretInput(snapshot))
        {
            content.Add(SecretInput(
                snapshot,
                secret,
                setSecret,
                send: () => { _ = SubmitSecretAsync(conversation, snapshot, secret, setSecret); }).WithKey("secret"));
        }

        // May be a full InfoBar, a bare retry button, or nothing; see Notice.
        Element? notice = Notice(snapshot, conversation, Props.OnSetUpAi);
        if (notice is not null) content.Add(notice.WithKey("notice"));

        string? status = StateMessage(snapshot.Phase);
        if (status is not null)
        {
            content.Add(Factories.TextBlock(status)
                .Set(ChatVisuals.StyleSecondaryText)
                .FontSize(13)
                .TextWrapping(TextWrapping.Wrap)
                .LiveRegion(AutomationLiveSetting.Polite)
                .AutomationId("AskSelvaViaState")
                .WithKey("state"));
        }

        Element liveRegion = announce.Region
            .LiveRegion(AutomationLiveSetting.Polite)
            .AutomationId("AskSelvaViaAnnouncements")
            .WithKey("announcements");

        // Content is empty when the phase is none of Loading, Disconnected or NotAvailable and
        // nothing else applies, for instance Ready with no prompt, notice or input.
        if (content.Count == 0)
        {
            // Keep the stable live-region host mounted before the first
            // response to avoid adding it alongside its first announcement.
            return liveRegion;
        }

        double gutter = ChatVisuals.Gutter(Props.ViewportWidth);
        // The scroll height is capped at the smaller of 576 and 58% of the viewport. A viewport
        // 800 high gives min(576, 464) = 464; at 1200 the cap is 576.
        return Factories.VStack(0,
                    Factories.ScrollViewer(
                        Factories.VStack(8, content.ToArray()))
                    .MaxHeight(Math.Min(576, Props.ViewportHeight * 0.58))
                    .Set(scroll =>
                    {
                        scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                        scroll.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                    })
                    .WithKey("cards"),
                    liveRegion)
                .MaxWidth(768)
                .Margin(gutter, 8, gutter, 14)
                .HAlign(HorizontalAlignment.Stretch)
                .AutomationId("AskSelvaViaSurface");
    }

    /// <summary>
    /// Looks up a localized string by key, with the English text used as the fallback.
    /// </summary>
    internal static string L(string key, string fallback) => ChatMarkdownPresentation.Localized(key, fallback);

    /// <summary>
    /// Maps the snapshot's notice to its message. Reply-unknown wording depends on whether retry is
    /// possible, and Failed wording on which operation failed. Any other notice returns null, which
    /// Notice treats as having no bar to show.
    /// </summary>
    internal static string? NoticeTitle(AskSelvaViaSnapshot snapshot) => snapshot.Notice switch
    {
        AskSelvaViaNotice.AiUnavailable => L("AskSelvaVia_AiUnavailable", "Couldn't connect your AI"),
        AskSelvaViaNotice.ReplyUnknown => snapshot.CanRetry
            ? L("AskSelvaVia_ReplyUnknownRetry", "We couldn't confirm the reply. Select Try again to refresh the conversation; your message won't be resent.")
            : L("AskSelvaVia_ReplyUnknown", "We couldn't confirm the reply. Review the conversation before sending again; your message won't be resent."),
        AskSelvaViaNotice.NotSent => L("AskSelvaVia_NotSent", "Your message wasn't sent. Check the connection and try again."),
        AskSelvaViaNotice.Failed => snapshot.FailureOperation switch
        {
            AskSelvaViaFailureOperation.Action =>
                L("AskSelvaVia_ActionFailed", "SelvaVia couldn't complete that action. Review the current prompt before continuing."),
            AskSelvaViaFailureOperation.LoadHistory =>
                L("AskSelvaVia_HistoryFailed", "Couldn't load the latest conversation history. Select Try again to reload before continuing."),
            AskSelvaViaFailureOperation.StartConversation =>
                L("AskSelvaVia_StartFailed", "Couldn't start Ask SelvaVia. Select Try again to start a new conversation."),
            AskSelvaViaFailureOperation.RejoinConversation =>
                L("AskSelvaVia_RejoinFailed", "Couldn't restore the conversation after that action. Select Try again to reload it; the action won't be sent again."),
            _ => L("AskSelvaVia_Failed", "SelvaVia couldn't complete the operation. Review the conversation before continuing.")
        },
        AskSelvaViaNotice.SessionRestarted => L("AskSelvaVia_SessionRestarted", "SelvaVia started a new conversation. Send your message again to continue."),
        _ => null
    };

    /// <summary>
    /// Only Disconnected and NotAvailable have a standing status line; every other phase returns
    /// null and adds no row.
    /// </summary>
    internal static string? StateMessage(AskSelvaViaPhase phase) => phase switch
    {
        AskSelvaViaPhase.Disconnected => L("AskSelvaVia_Disconnected", "Connect to a Gateway to ask SelvaVia for help."),
        AskSelvaViaPhase.NotAvailable => L("AskSelvaVia_Unavailable", "This Gateway doesn't support Ask SelvaVia."),
        _ => null,
    };

    /// <summary>
    /// Gives the short label shown for a user-side entry that echoes a step command or a hidden
    /// reply. Other entry kinds get an empty string.
    /// </summary>
    internal static string EchoText(AskSelvaViaEntryKind kind) => kind switch
    {
        AskSelvaViaEntryKind.SensitiveReply => L("AskSelvaVia_SensitiveReplySent", "Sent a hidden value"),
        AskSelvaViaEntryKind.StepContinue => L("AskSelvaVia_Continue", "Continue"),
        AskSelvaViaEntryKind.StepYes => L("AskSelvaVia_Yes", "Yes"),
        AskSelvaViaEntryKind.StepNo => L("AskSelvaVia_No", "No"),
        AskSelvaViaEntryKind.StepCancel => L("AskSelvaVia_Cancel", "Cancel"),
        AskSelvaViaEntryKind.StepNone => L("AskSelvaVia_None", "None"),
        _ => string.Empty,
    };

    /// <summary>
    /// An unknown outcome is reported ahead of not-sent when an entry carries both flags. Null
    /// means no status label.
    /// </summary>
    internal static string? StatusText(AskSelvaViaEntry entry)
        => entry.OutcomeUnknown ? L("AskSelvaVia_OutcomeUnknownLabel", "Delivery status unknown")
            : entry.NotSent ? L("AskSelvaVia_NotSentLabel", "Not sent")
            : null;

    /// <summary>
    /// A small spinner next to secondary text, used both for conversation loading and for a step's
    /// progress message.
    /// </summary>
    private static Element Busy(string text) => Factories.HStack(8,
        ChatVisuals.SubagentSpinner(SpinnerSize).VAlign(VerticalAlignment.Center),
        Factories.TextBlock(text)
            .Set(ChatVisuals.StyleSecondaryText)
            .FontSize(13)
            .VAlign(VerticalAlignment.Center))
        .AutomationId("AskSelvaViaBusy");

    /// <summary>
    /// Builds the notice bar. With no title, it returns a left-aligned retry button if retry is
    /// allowed, otherwise null. With a title, it returns a non-closable InfoBar whose severity
    /// follows the notice. That bar carries a Set up AI button for the unavailable notice and a
    /// retry button when retry is allowed.
    /// </summary>
    private static Element? Notice(
        AskSelvaViaSnapshot snapshot,
        AskSelvaViaConversation conversation,
        Action onSetUpAi)
    {
        string? title = NoticeTitle(snapshot);
        if (title is null)
        {
            return snapshot.CanRetry
                ? RetryButton(conversation).HAlign(HorizontalAlignment.Left)
                : null;
        }

        var actions = new List<Element>();
        if (snapshot.Notice == AskSelvaViaNotice.AiUnavailable)
        {
            string setUpAi = L("AskSelvaVia_SetUpAi", "Set up AI");
            actions.Add(Factories.Button(setUpAi, onSetUpAi)
                .AutomationName(setUpAi)
                .AutomationId("AskSelvaViaSetUpAi"));
        }

        if (snapshot.CanRetry)
        {
            actions.Add(RetryButton(conversation));
        }

        InfoBarElement notice = Factories.InfoBar(title, string.Empty)
            .IsClosable(false)
            .AutomationId("AskSelvaViaNotice");
        notice = snapshot.Notice switch
        {
            AskSelvaViaNotice.Failed => notice.Error(),
            AskSelvaViaNotice.AiUnavailable or AskSelvaViaNotice.NotSent => notice.Warning(),
            _ => notice.Informational()
        };

        // The action row is attached only when there is at least one button, so a notice without
        // actions is a plain title bar.
        return actions.Count == 0
            ? notice
            : notice.Content(Factories.HStack(8, actions.ToArray()).Margin(0, 0, 0, 8));
    }

    private static ButtonElement RetryButton(AskSelvaViaConversation conversation)
    {
        string retry = L("AskSelvaVia_Retry", "Try again");
        // The retry task is discarded; its outcome returns through the Changed event and the next
        // snapshot.
        return Factories.Button(retry, () => _ = conversation.RetryAsync())
            .AutomationName(retry)
            .AutomationId("AskSelvaViaRetry");
    }

    /// <summary>
    /// Builds a masked input with a round send button. The button is disabled while input is
    /// disabled or the draft is blank or only whitespace.
    /// </summary>
    private static Element SecretInput(
        AskSelvaViaSnapshot snapshot,
        string secret,
        Action<string> onSecret,
        Action send)
    {
        string composerLabel = L("AskSelvaVia_ComposerLabel", "Message SelvaVia");
        string placeholder = L("AskSelvaVia_SensitivePlaceholder", "Enter the value. It won't be shown.");
        string sendLabel = L("AskSelvaVia_Submit", "Send");
        // The same flag disables both the password box and, together with the blank check, the
        // send button.
        bool enabled = snapshot.InputEnabled;

        return Factories.Border(
                Factories.Grid(new[] { GridSize.Star(1), GridSize.Auto }, new[] { GridSize.Auto },
                        Factories.PasswordBox((Optional<string>)secret, onSecret, placeholder)
                            .IsEnabled(enabled)
                            .AutomationName(composerLabel)
                            .AutomationId("AskSelvaViaSecretInput")
                            .Grid(row: 0, column: 0)
                            .VAlign(VerticalAlignment.Center),
                        Factories.Button(
                                Factories.TextBlock("\uE74A")
                                    .AccessibilityView(AccessibilityView.Raw)
                                    .FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
                                    .FontSize(14),
                                send)
                            .Set(ChatVisuals.StyleQuestionSubmit)
                            .Width(32)
                            .Height(32)
                            .MinWidth(32)
                            .MinHeight(32)
                            .Padding(0)
                            .CornerRadius(SpinnerSize)
                            .Margin(8, 0, 0, 0)
                            .VAlign(VerticalAlignment.Bottom)
                            .ToolTip(sendLabel)
                            .AutomationName(sendLabel)
                            .AutomationId("AskSelvaViaSend")
                            .IsEnabled(enabled && !string.IsNullOrWhiteSpace(secret))
                            .Grid(row: 0, column: 1)
                    ))
            .Padding(12, 8, 12, 8)
            .CornerRadius(20)
            .BorderThickness(1)
            .Set(ChatVisuals.StyleQuestionCard)
            .AutomationId("AskSelvaViaSecret")
            .OnPreviewKeyDown((_, args) =>
            {
                // Shift+Enter is not intercepted and falls through to the control unchanged; every
                // other key is ignored.
                if (args.Key != global::Windows.System.VirtualKey.Enter || KeyDown(global::Windows.System.VirtualKey.Shift)) return;
                // Marking the key handled stops Enter from reaching any other handler once it has
                // triggered a send.
                args.Handled = true;
                send();
            });
    }

    /// <summary>
    /// Shows the question's header, markdown text and one button per option. Clicking an option
    /// answers immediately, with no separate submit step.
    /// </summary>
    private static Element QuestionCard(
        AskSelvaViaConversation conversation,
        SystemAgentChatQuestion question,
        bool ready)
    {
        var content = new List<Element>();
        if (!string.IsNullOrWhiteSpace(question.Header))
        {
            content.Add(Factories.TextBlock(question.Header)
                .Set(ChatVisuals.StyleSecondaryText)
                .FontSize(12)
                .FontWeight(FontWeights.SemiBold)
                .TextWrapping(TextWrapping.Wrap));
        }

        if (!string.IsNullOrWhiteSpace(question.Text))
        {
            content.Add(ReactorChatTimeline.BuildSafeMarkdown(question.Text, null, false));
        }

        for (int index = 0; index < question.Options.Count; index++)
        {
            SystemAgentChatQuestionOption option = question.Options[index];
            // Recommended options get a localized suffix. Format falls back to the built-in
            // pattern if the translated one is malformed.
            string title = option.Recommended ? Format("AskSelvaVia_Recommended", "{0} (recommended)", option.Label) : option.Label;
            content.Add(OptionButton(title, option.Description, () => _ = conversation.AnswerQuestionAsync(question.Id, option))
                .IsEnabled(ready)
                .AutomationId($"AskSelvaViaQuestionOption_{index}"));
        }

        // The hint appears only when free text is allowed alongside listed options. A
        // free-text-only question shows no hint.
        if (question.AllowsFreeText && question.Options.Count > 0)
        {
            content.Add(Factories.TextBlock(L("AskSelvaVia_FreeTextHint", "Or type your own answer below."))
                .Set(ChatVisuals.StyleSecondaryText)
                .FontSize(12)
                .TextWrapping(TextWrapping.Wrap));
        }

        return Card(content, "AskSelvaViaQuestion");
    }

    /// <summary>
    /// Builds the step card from its title, message, progress, device code and link, then adds
    /// commands chosen by the step kind. Extra rows appear when the step cannot be completed in
    /// this chat.
    /// </summary>
    private static Element StepCard(
        AskSelvaViaConversation conversation,
        AskSelvaViaSnapshot snapshot,
        SystemAgentChatStep step,
        bool ready,
        int[] picked,
        Action<int[]> setPicked,
        bool linkFailed,
        Action<bool> setLinkFailed,
        Action onOpenControlUi)
    {
        // Decides whether the step needs the Control UI. That controls both the no-options message
        // and the Open Control UI button.
        bool unsupportedInChat = AskSelvaViaChatDataProvider.NeedsControlUi(snapshot, step);
        var content = new List<Element>();
        if (!string.IsNullOrWhiteSpace(step.Title))
        {
            content.Add(Factories.TextBlock(step.Title)
                .Set(ChatVisuals.StylePrimaryText)
                .FontSize(14)
                .FontWeight(FontWeights.SemiBold)
                .TextWrapping(TextWrapping.Wrap));
        }

        if (!string.IsNullOrWhiteSpace(step.Message))
        {
            content.Add(ReactorChatTimeline.BuildSafeMarkdown(step.Message, null, false));
        }

        if (step.Kind == SystemAgentChatStepKind.Progress && !string.IsNullOrWhiteSpace(step.ProgressMessage))
        {
            content.Add(Busy(step.ProgressMessage));
        }

        if (step.DeviceCode is { } deviceCode)
        {
            content.Add(DeviceCode(deviceCode));
        }

        if (step.ExternalUrl is { } url)
        {
            string openLink = L("AskSelvaVia_OpenLink", "Open link");
            // LaunchUriAsync returning false and any thrown exception both set the failure flag,
            // and a successful launch clears it. The flag is also cleared whenever the step key
            // changes.
            content.Add(Factories.Button(openLink, async () =>
                    {
                        try { setLinkFailed(!await global::Windows.System.Launcher.LaunchUriAsync(url)); }
                        catch (Exception) { setLinkFailed(true); }
                    })
                .AutomationName(openLink)
                .AutomationId("AskSelvaViaStepLink")
                .HAlign(HorizontalAlignment.Left));
            if (linkFailed)
            {
                content.Add(Factories.TextBlock(L("AskSelvaVia_LinkFailed", "The link couldn't be opened."))
                    .Set(ChatVisuals.StylePrimaryText)
                    .TextWrapping(TextWrapping.Wrap)
                    .LiveRegion(AutomationLiveSetting.Polite));
            }
        }

        // The unsupported-step message takes precedence over the no-options message, but the Open
        // Control UI button below still depends only on unsupportedInChat.
        if (snapshot.StepUnsupported)
        {
            content.Add(Factories.TextBlock(L("AskSelvaVia_UnsupportedStep",
                    "This step isn't supported in the Windows app yet. Continue in the Control UI or cancel it."))
                .Set(ChatVisuals.StylePrimaryText)
                .TextWrapping(TextWrapping.Wrap));
        }
        else if (unsupportedInChat)
        {
            content.Add(Factories.TextBlock(L("AskSelvaVia_NoSelectOptions",
                    "No options are available for this step. Open the Control UI to continue."))
                .Set(ChatVisuals.StylePrimaryText)
                .TextWrapping(TextWrapping.Wrap));
        }

        var commands = new List<Element>();
        // Text, Progress and External steps get Continue, and Confirm gets No then Yes. Choice and
        // Multi add their options to the card body, and any other kind adds no command.
        switch (step.Kind)
        {
            case SystemAgentChatStepKind.Text:
            case SystemAgentChatStepKind.Progress:
            case SystemAgentChatStepKind.External:
                commands.Add(Submit(L("AskSelvaVia_Continue", "Continue"), "AskSelvaViaStepContinue", () => _ = conversation.ContinueStepAsync(step.Id), ready));
                break;
            case SystemAgentChatStepKind.Confirm:
                commands.Add(Quiet(L("AskSelvaVia_No", "No"), "AskSelvaViaStepNo", () => _ = conversation.ConfirmStepAsync(step.Id, false), ready));
                commands.Add(Submit(L("AskSelvaVia_Yes", "Yes"), "AskSelvaViaStepYes", () => _ = conversation.ConfirmStepAsync(step.Id, true), ready));
                break;
            case SystemAgentChatStepKind.Choice:
                for (int index = 0; index < step.Options.Count; index++)
                {
                    SystemAgentChatStepOption option = step.Options[index];
                    // Choice options act as soon as they are clicked and never go through the
                    // command row.
                    content.Add(OptionButton(option.Label, option.Hint, () => _ = conversation.SelectStepAsync(step.Id, option))
                        .IsEnabled(ready)
                        .AutomationId($"AskSelvaViaStepOption_{index}"));
                }

                break;
            case SystemAgentChatStepKind.Multi:
                for (int index = 0; index < step.Options.Count; index++)
                {
                    // A per-iteration copy keeps each checkbox's handler bound to its own index.
                    int captured = index;
                    SystemAgentChatStepOption option = step.Options[index];
                    string description = string.IsNullOrWhiteSpace(option.Hint) ? option.Label : $"{option.Label}. {option.Hint}";
                    content.Add(Factories.CheckBox(
                                picked.Contains(captured),
                                value => setPicked(value
                                    ? picked.Append(captured).Distinct().Order().ToArray()
                                    : picked.Where(existing => existing != captured).ToArray()),
                                option.Label)
                            .IsEnabled(ready)
                            .AutomationName(description)
                            .AutomationId($"AskSelvaViaStepOption_{index}"));
                }

                commands.Add(Submit(L("AskSelvaVia_SubmitChoices", "Submit"), "AskSelvaViaStepSubmit",
                    () => _ = conversation.SelectManyStepAsync(step.Id,
                        picked.Where(index => index < step.Options.Count).Select(index => step.Options[index]).ToArray()),
                        ready));
                break;
        }

        if (unsupportedInChat)
        {
            // Enabled even outside the Ready phase, since opening the Control UI does not act on
            // the conversation.
            commands.Add(Quiet(L("AskSelvaVia_OpenControlUi", "Open Control UI"),
                "AskSelvaViaStepOpenControlUi", onOpenControlUi, enabled: true));
        }

        if (snapshot.CanCancelStep)
        {
            // Cancel is inserted first so it sits at the left of the right-aligned command row.
            commands.Insert(0, Quiet(L("AskSelvaVia_Cancel", "Cancel"), "AskSelvaViaStepCancel",
                () => _ = conversation.CancelStepAsync(step.Id), ready));
        }

        if (commands.Count > 0)
        {
            content.Add(Factories.HStack(8, commands.ToArray()).HAlign(HorizontalAlignment.Right));
        }

        return Card(content, "AskSelvaViaStep");
    }

    /// <summary>
    /// Shows the code in a selectable monospace block with a Copy button. An optional message and
    /// the expiry in minutes follow when present.
    /// </summary>
    private static Element DeviceCode(SystemAgentChatDeviceCode code)
    {
        var content = new List<Element>
        {
            Factories.HStack(8,
                Factories.TextBlock(code.Code)
                    .FontSize(18)
                    .FontWeight(FontWeights.SemiBold)
                    .Set(block => block.FontFamily = new FontFamily("Cascadia Mono, Consolas"))
                    .Set(block => block.IsTextSelectionEnabled = true)
                    .VAlign(VerticalAlignment.Center)
                    .AutomationId("AskSelvaViaDeviceCode"),
                Quiet(L("AskSelvaVia_CopyCode", "Copy code"), "AskSelvaViaCopyCode",
                    () => ClipboardHelper.TryCopyText(code.Code, true), enabled: true))
        };
        if (!string.IsNullOrWhiteSpace(code.Message))
        {
            content.Add(Factories.TextBlock(code.Message)
                .Set(ChatVisuals.StyleSecondaryText)
                .FontSize(12)
                .TextWrapping(TextWrapping.Wrap));
        }

        if (code.ExpiresInMinutes is { } expires)
        {
            content.Add(Factories.TextBlock(Format("AskSelvaVia_CodeExpires", "The code expires in {0} minutes.", expires.ToString()))
                .Set(ChatVisuals.StyleSecondaryText)
                .FontSize(12)
                .TextWrapping(TextWrapping.Wrap));
        }

        return Factories.VStack(6, content.ToArray());
    }

    /// <summary>
    /// The common rounded, bordered container shared by the question and step cards.
    /// </summary>
    private static Element Card(List<Element> content, string automationId) =>
        Factories.Border(Factories.VStack(12, content.ToArray()))
            .Padding(14)
            .CornerRadius(20)
            .BorderThickness(1)
            .Set(ChatVisuals.StyleQuestionCard)
            .AutomationId(automationId);

    private static ButtonElement OptionButton(string label, string description, Action action)
    {
        var content = new List<Element>
        {
            Factories.TextBlock(label)
                .Set(ChatVisuals.StylePrimaryText)
                .FontSize(12)
                .FontWeight(FontWeights.SemiBold)
                .TextWrapping(TextWrapping.Wrap),
        };
        if (!string.IsNullOrWhiteSpace(description))
        {
            content.Add(Factories.TextBlock(description)
                .Set(ChatVisuals.StyleSecondaryText)
                .FontSize(11)
                .TextWrapping(TextWrapping.Wrap));
        }

        // The accessible name joins label and description with ". " so screen readers hear both,
        // or just the label when there is no description.
        return Factories.Button(Factories.VStack(2, content.ToArray()), action)
            .Set(ChatVisuals.StyleQuestionChoice)
            .HAlign(HorizontalAlignment.Stretch)
            .AutomationName(string.IsNullOrWhiteSpace(description) ? label : label + ". " + description);
    }

    /// <summary>
    /// Accent-styled command used for the primary action of a step.
    /// </summary>
    private static ButtonElement Submit(string text, string automationId, Action action, bool enabled) =>
        Factories.Button(text, action)
            .Set(ChatVisuals.StyleQuestionSubmit)
            .FontSize(12)
            .Padding(12, 6, 12, 6)
            .MinHeight(30)
            .AutomationName(text)
            .AutomationId(automationId)
            .IsEnabled(enabled);

    /// <summary>
    /// Lower-emphasis command used for No, Cancel, Copy code and Open Control UI.
    /// </summary>
    private static ButtonElement Quiet(string text, string automationId, Action action, bool enabled) =>
        Factories.Button(text, action)
            .Set(ChatVisuals.StyleQuestionQuietButton)
            .FontSize(12)
            .Padding(8, 6, 8, 6)
            .MinHeight(30)
            .AutomationName(text)
            .AutomationId(automationId)
            .IsEnabled(enabled);

    private static async Task SubmitSecretAsync(AskSelvaViaConversation conversation, AskSelvaViaSnapshot snapshot, string value, Action<string> setSecret)
    {
        // Repeats the button's enablement check, because Enter in the border calls send even when
        // the button is disabled.
        if (!snapshot.InputEnabled || string.IsNullOrWhiteSpace(value)) return;

        // The session id and context key are captured before sending, so the restore decision can
        // compare them with the state after the send completes.
        string sessionId = conversation.SessionId;
        string contextKey = AskSelvaViaChatDataProvider.SensitiveInputContextKey(snapshot);
        // The draft is cleared before the send so the value does not remain in the box while the
        // request is in flight.
        setSecret(string.Empty);

        bool sent = await conversation.SendMessageAsync(value);
        // The provider decides whether to put the value back. It receives the original session and
        // context, the send result, a fresh snapshot and the current session id.
        if (AskSelvaViaChatDataProvider.ShouldRestoreSensitiveInput(sessionId, contextKey, sent, conversation.Snapshot(), conversation.SessionId))
        {
            setSecret(value);
        }
    }

    /// <summary>
    /// Formats a localized single-argument pattern. If the translated pattern throws
    /// FormatException, the built-in fallback pattern is used instead, so a translation written as
    /// "{1}" still renders as "{0} (recommended)".
    /// </summary>
    private static string Format(string key, string fallback, string value)
    {
        string pattern = L(key, fallback);
        try { return string.Format(System.Globalization.CultureInfo.CurrentCulture, pattern, value); }
        catch (FormatException) { return string.Format(System.Globalization.CultureInfo.CurrentCulture, fallback, value); }
    }

    /// <summary>
    /// Reads the live keyboard state on the current thread and tests only the Down flag.
    /// </summary>
    private static bool KeyDown(global::Windows.System.VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key)
            .HasFlag(global::Windows.UI.Core.CoreVirtualKeyStates.Down);
}
