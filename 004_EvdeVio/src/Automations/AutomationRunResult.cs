/*
 * Renders one cron run history entry as a card row. The header holds a status glyph, the status
 * text, a timestamp or ordinal, and a chat button. Below it sit a wrapping row of pills for
 * duration, delivery, model, tokens and trigger, then the summary, then secondary diagnostic lines
 * and an expand link. All labels come from the localized lookups on host.Text. The caller owns the
 * expanded flag and passes toggleExpanded to flip it. Expanded successful runs render their
 * summary through InertMarkdown; every other case uses plain wrapped text.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Reactor.Layout;
using Microsoft.UI.Reactor.Markdown;
using Microsoft.UI.Text;
using SelvaVia.Shared.Cron;
using EvdeVio.Chat;
using EvdeVio.Services;
using Factories = Microsoft.UI.Reactor.Factories;
using Markdown = Microsoft.UI.Reactor.Advanced.Factories;

namespace EvdeVio.Automations;

internal static class AutomationRunResult
{
    /// <summary>
    /// runOrder is zero-based and is shown only when the run has no EffectiveRunAtMs; it is
    /// displayed as runOrder + 1, so 0 appears as 1.
    /// </summary>
    internal static Element Render(AutomationsHost host, CronRunEntry run, bool expanded, Action toggleExpanded, int runOrder = 0)
    {
        AutomationsText t = host.Text;
        (ThemeRef tone, string glyph) = AutomationsVisuals.RunTone(run.Status);
        // Only the literal status "error" counts as an error; it selects error-text extraction and
        // the critical foreground for the summary.
        bool isError = run.Status == "error";
        CronRunDisplayText display = CronRunHistoryDisplay.ExtractText(run.Raw, isError);
        // A blank or missing preview falls back to the localized "Runs_NoSummary" text.
        string preview = string.IsNullOrWhiteSpace(display.PreviewText) ? t["Runs_NoSummary"] : display.PreviewText!;
        // Collapsed rows always show the preview; expanded rows prefer FullText and fall back to
        // the preview when FullText is null.
        string detail = expanded ? display.FullText ?? preview : preview;
        long? runAt = run.EffectiveRunAtMs;
        List<Element> pills = new();
        if (run.DurationMs is long durationMs) pills.Add(AutomationsVisuals.Pill(t.Duration(durationMs), Theme.SecondaryText, Theme.SystemNeutralBackground, "\uE823"));
        // For "ok" runs any delivery status gets a pill; for other statuses only a non-"delivered"
        // one does. For example, an "error" run marked "delivered" shows no pill, while
        // "not-delivered" shows a critical-colored one. Unknown statuses use neutral colors.
        if (run.DeliveryStatus is { } delivery && (run.Status == "ok" || delivery != "delivered"))
            pills.Add(AutomationsVisuals.Pill(t.DeliveryStatus(delivery), delivery == "delivered" ? Theme.SystemSuccess : delivery == "not-delivered" ? Theme.SystemCritical : Theme.SecondaryText,
                delivery == "delivered" ? Theme.SystemSuccessBackground : delivery == "not-delivered" ? Theme.SystemCriticalBackground : Theme.SystemNeutralBackground, "\uE724").AutomationId($"AutomationRunDelivery:{run.Key}"));
        // The pill reads "provider/model" when a provider is set, otherwise just the model.
        if (!string.IsNullOrWhiteSpace(run.Model)) pills.Add(AutomationsVisuals.Pill(string.IsNullOrWhiteSpace(run.Provider) ? run.Model : $"{run.Provider}/{run.Model}", Theme.SecondaryText, Theme.SystemNeutralBackground, "\uE9D5"));
        // Either token count alone is enough for the pill; a missing side is rendered as an em
        // dash.
        if (run.InputTokens is not null || run.OutputTokens is not null) pills.Add(AutomationsVisuals.Pill(t.Format("Runs_Tokens", (object?)run.InputTokens ?? "—", (object?)run.OutputTokens ?? "—"), Theme.SecondaryText, Theme.SystemNeutralBackground, null));
        if (run.TriggerFired == true) pills.Add(AutomationsVisuals.Pill(t["Runs_TriggerFired"], Theme.AccentText, Theme.SystemAttentionBackground, "\uE8AB"));

        // The star column holds the status line and the auto column keeps the chat button at the
        // right edge.
        Element header = Factories.Grid(columns: new[] { GridSize.Star(1), GridSize.Auto }, rows: new[] { GridSize.Auto }, children: new[]
        {
            Factories.HStack(8,
                AutomationsVisuals.Glyph(glyph, 14, tone),
                Factories.TextBlock(t.RunStatus(run.Status)).FontWeight(FontWeights.SemiBold).Foreground(tone),
                runAt is { } absolute ? AutomationsVisuals.Secondary(t.RunTimestamp(absolute), 12).VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center).ToolTip(t.Relative(absolute)) : AutomationsVisuals.Secondary(t.Format("Designer_RunOrder", runOrder + 1), 12).VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center)).Grid(0, 0),
            (!string.IsNullOrWhiteSpace(run.SessionKey) ? AutomationsVisuals.ChatButton(host, run.SessionKey!, run.JobName ?? run.JobId, $"AutomationRunChat:{run.Key}") : Factories.Empty()).VAlign(Microsoft.UI.Xaml.VerticalAlignment.Center).Grid(0, 1)
        });
        // The pill row is replaced by an empty element when there are no pills; otherwise it wraps
        // with 6-unit gaps.
        Element rowPills = pills.Count == 0 ? Factories.Empty() : Factories.FlexRow(pills.ToArray()) with
        {
            Wrap = FlexWrap.Wrap,
            ColumnGap = 6,
            RowGap = 6
        };
        List<Element> childElements = new();
        // Markdown is used only when the row is expanded and the status is "ok". Plain text is
        // capped at 3 lines when collapsed, and MaxLines 0 lifts the cap. Both branches share one
        // AutomationId.
        childElements.Add(expanded && run.Status == "ok"
            ? InertMarkdown(detail, host.CopyText).AutomationId($"AutomationRunSummary:{run.Key}")
            : Factories.TextBlock(detail).FontSize(13).TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap).IsTextSelectionEnabled(true).Foreground(isError ? Theme.SystemCritical : Theme.PrimaryText).MaxLines(expanded ? 0 : 3).AutomationId($"AutomationRunSummary:{run.Key}"));
        // An absent or empty diagnostics, suppression or delivery-error value adds null in place
        // of an element.
        childElements.Add(run.DiagnosticsSummary is { Length: > 0 } diagnostics ? AutomationsVisuals.Secondary(diagnostics, 12) : null);
        childElements.Add(run.DeliverySuppressionReason is { Length: > 0 } suppression ? AutomationsVisuals.Secondary(t.Format("Runs_Suppressed", suppression), 12) : null);
        childElements.Add(run.DeliveryError is { Length: > 0 } deliveryError ? AutomationsVisuals.ErrorText(t.Format("Runs_DeliveryError", deliveryError), $"AutomationRunDeliveryError:{run.Key}") : null);
        List<Element> actions = new();
        // The link toggles between the "Runs_ShowLess" and "Redesign_Response" labels.
        if (!string.IsNullOrWhiteSpace(display.FullText ?? preview)) actions.Add(Factories.HyperlinkButton(expanded ? t["Runs_ShowLess"] : t["Redesign_Response"], (Uri?)null, toggleExpanded)
            .AutomationId($"AutomationRunExpand:{run.Key}"));
        // Only a 1-unit bottom border is drawn, which separates consecutive run rows.
        return Factories.Border(
            Factories.VStack(8,
                header,
                rowPills,
                Factories.VStack(4, childElements.ToArray()),
                actions.Count == 0 ? Factories.Empty() : Factories.HStack(4, actions.ToArray()))).Padding(0, 8, 0, 12).BorderBrush(Theme.CardStroke).BorderThickness(0, 0, 0, 1);
    }

    /// <summary>
    /// tryCopy is handed to code blocks for their copy action. The text is sanitized first without
    /// the transcript warning, then parsed with HTML and images disabled.
    /// </summary>
    private static Element InertMarkdown(string text, Func<string, bool> tryCopy)
    {
        // Historical summaries stay read-only: links render as their label,
        // images and raw HTML blocks as inert text.
        MarkdownOptions options = new()
        {
            Heading = ChatMarkdownPresentation.Heading,
            Paragraph = ChatMarkdownPresentation.Paragraph,
            CodeBlock = (code, language) => ChatMarkdownPresentation.CodeBlock(code, language, tryCopy),
            CodeFontFamily = ChatVisuals.CodeFontFamily,
            ParserFlags = MarkdownParserFlags.NoHtml | MarkdownParserFlags.NoHtmlBlocks | MarkdownParserFlags.NoImages,
            LinkBuilder = link => Factories.HStack(link.Label),
            Image = (alt, _) => InertText(string.IsNullOrWhiteSpace(alt) ? "[Image]" : $"[Image: {alt}]"),
            HtmlBlock = raw => InertText(EvdeVio.Chat.ChatMarkdownSanitizer.FlattenRawHtmlBlockToInertText(raw))
        };
        return ChatMarkdownPresentation.WithInlineStyling(
            ChatMarkdownPresentation.MessageBlocks(Markdown.Markdown(ChatMarkdownSanitizer.Sanitize(text, includeTranscriptWarning: false), options), false), false);
    }

    /// <summary>
    /// Selectable, wrapped 14-point text, also used by the image and HTML-block handlers above.
    /// </summary>
    internal static Element InertText(string value) => Factories.TextBlock(value).FontSize(14).TextWrapping(Microsoft.UI.Xaml.TextWrapping.Wrap).IsTextSelectionEnabled(true).Foreground(Theme.PrimaryText);
}
