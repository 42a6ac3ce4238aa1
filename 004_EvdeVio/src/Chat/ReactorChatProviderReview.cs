/*
 * Shows an in-flow notice when a provider review has paused or stopped the session, and a dialog
 * with the review's details. Render picks the title and body from two facts: whether the review
 * can continue, and whether it has explanation text. A single state value records which review Id
 * has its dialog open. The details button sets that value, and closing the dialog clears it.
 * Findings builds the dialog content from the same review, using the Heading and Body helpers.
 */
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared;
using EvdeVio.Helpers;

namespace EvdeVio.Chat;

/// <summary>
/// Accessible in-flow notice for a provider review that paused or stopped the session.
/// </summary>
internal sealed class ReactorChatProviderReview : Component<ReactorChatProviderReviewProps>
{
    public override Element Render()
    {
        // Holds the Id of the review whose findings dialog the user opened, or null when no dialog
        // is open.
        var (dialogFor, setDialogFor) = UseState<string?>(null);
        // If a different review (or none) arrives while the dialog is open, the state is cleared
        // and the local copy is nulled too, so this render already treats the dialog as closed.
        if (dialogFor is not null && Props.Review?.Id != dialogFor)
        {
            setDialogFor(null);
            dialogFor = null;
        }

        var review = Props.Review;
        if (review is null) return Factories.Empty();

        var hasFindings = !string.IsNullOrWhiteSpace(review.Explanation);
        // A continuation prompt only counts when the review can continue; a stopped review's
        // message is ignored.
        var hasPrompt = review.CanContinue && !string.IsNullOrWhiteSpace(review.ContinuationMessage);
        var title = L(review.CanContinue
            ? "Chat_Review_PausedTitle"
            : "Chat_Review_StoppedTitle",
            review.CanContinue
                ? "Session paused as a precaution"
                : "Session stopped as a precaution");
        // Four cases: for example, CanContinue false with a blank Explanation gives the "can't
        // continue" body, and CanContinue true with findings gives the "review its findings" body.
        var body = review.CanContinue
            ? hasFindings
                ? L("Chat_Review_PausedBody",
                    "The provider couldn't confirm the agent understood your instructions. Review its findings before continuing.")
                : L("Chat_Review_PausedNoFindingsBody",
                    "The provider paused this session. Review this request in web chat before continuing.")
            : hasFindings
                ? L("Chat_Review_StoppedWithFindingsBody",
                    "The provider stopped this session. Review its findings before starting more work.")
                : L("Chat_Review_StoppedBody",
                    "The provider stopped this session without reviewable findings. It can't continue.");
        // With no findings and no prompt, there is nothing to show in the dialog, so both the
        // button and the dialog stay hidden.
        var hasDetails = hasFindings || hasPrompt;
        var detailsLabel = L("Chat_Review_Review", "Review findings");
        var gutter = ChatVisuals.Gutter(Props.ViewportWidth);

        // Three columns: a fixed 18px icon, the text in the star column, and the button in the
        // auto column. The automation name joins title and body, and the assertive live region
        // makes screen readers announce the notice straight away.
        var notice = Factories.Border(
            Factories.Grid(new[] { GridSize.Px(18), GridSize.Star(1), GridSize.Auto }, new[] { GridSize.Auto },
                    Factories.TextBlock("\uE7BA")
                        .FontFamily(FluentIconCatalog.SymbolThemeFontFamily)
                        .FontSize(16)
                        .Foreground(Theme.Ref("SystemFillColorCautionBrush"))
                        .HAlign(HorizontalAlignment.Center)
                        .VAlign(VerticalAlignment.Center)
                        .AccessibilityView(AccessibilityView.Raw)
                        .Grid(0, 0),
                    Factories.VStack(2,
                            Factories.TextBlock(title).FontSize(13).FontWeight(FontWeights.SemiBold)
                                .Foreground(Theme.Ref("ChatTextBrush")).TextWrapping(TextWrapping.Wrap),
                            Factories.TextBlock(body)
                                .FontSize(13).Foreground(Theme.Ref("ChatSecondaryTextBrush"))
                                .TextWrapping(TextWrapping.Wrap))
                        .VAlign(VerticalAlignment.Center).Margin(10, 0)
                        .Grid(0, 1),
                    hasDetails
                        ? Factories.Button(detailsLabel, () => setDialogFor(review.Id))
                            .VAlign(VerticalAlignment.Center)
                            .AutomationId("ChatProviderReviewOpen")
                            .Grid(0, 2)
                        : Factories.Empty().Grid(0, 2)))
                .MinHeight(52)
                .Padding(12, 10)
            .ThemedCorner(() => ChatVisuals.ReviewRadius)
            .Background(Theme.Ref("ChatComposerBrush"))
            .BorderBrush(Theme.Ref("ChatStrokeBrush"))
            .BorderThickness(1)
            .AutomationId("ChatProviderReview")
            .AutomationName(title + ". " + body)
            .LiveRegion(AutomationLiveSetting.Assertive);

        // The dialog opens only when the stored Id still matches this review and there are details
        // to show.
        var findingsDialog = Factories.ContentDialog(title, Findings(review), L("Chat_Review_Close", "Close")) with
        {
            IsOpen = hasDetails && dialogFor == review.Id,
            OnClosed = _ => setDialogFor(null),
        };

        // The notice and the dialog share one grid cell, capped at 768 wide and inset by a gutter
        // that depends on the viewport width.
        return ChatMotion.EnterOnMount(
            ChatMotion.Host(Factories.Grid(new[] { GridSize.Star(1) }, new[] { GridSize.Auto }, notice, findingsDialog)
                .MaxWidth(768)
                .Margin(gutter, 8, gutter, 0)
                .HAlign(HorizontalAlignment.Stretch)));
    }

    /// <summary>
    /// Builds the dialog content in a fixed order: continuation text and web-chat advice (or the
    /// stopped notice), then the findings.
    /// </summary>
    private static Element Findings(SessionProviderReviewInfo review)
    {
        var sections = new List<Element>();
        if (review.CanContinue)
        {
            if (!string.IsNullOrWhiteSpace(review.ContinuationMessage))
            {
                sections.Add(Heading(L("Chat_Review_ContinuationTitle", "Continuation message")));
                sections.Add(Factories.Border(Body(review.ContinuationMessage))
                    .BorderBrush(Theme.Ref("ChatStrokeBrush")).BorderThickness(3, 0, 0, 0).Padding(16, 0, 0, 0));
            }
            // This advice is added whenever the review can continue, even when there is no
            // continuation message.
            sections.Add(Body(L("Chat_Review_Web", "Review this request in web chat before continuing.")));
        }
        else
        {
            sections.Add(Body(L("Chat_Review_NoContinuation", "This session can't continue. It remains stopped.")));
        }
        if (!string.IsNullOrWhiteSpace(review.Explanation))
        {
            sections.Add(Heading(L("Chat_Review_Findings", "Provider findings")));
            sections.Add(Body(review.Explanation!));
        }
        // The content scrolls once it is taller than 420.
        return Factories.ScrollViewer(Factories.VStack(8, sections.ToArray()))
            .MaxHeight(420)
            .AutomationId("ChatProviderReviewFindings");
    }

    private static Element Heading(string text)
        => Factories.TextBlock(text).FontSize(13).FontWeight(FontWeights.SemiBold).HeadingLevel(AutomationHeadingLevel.Level3);
    private static Element Body(string text) => Factories.TextBlock(text).TextWrapping(TextWrapping.Wrap).IsTextSelectionEnabled(true);
    /// <summary>
    /// Looks up a localized string through ReactorQuestionPanel, with the given English text as a
    /// fallback.
    /// </summary>
    private static string L(string key, string fallback) => ReactorQuestionPanel.L(key, fallback);
}
