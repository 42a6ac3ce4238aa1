/*
 * Renders the usage page's providers section: provider cards sorted by highest window usage, with
 * status notes above them and a show-more toggle below. Render reads the providers load result
 * from the page state and finds which providers need attention at the current time. It then calls
 * Provider for each card, passing the window that triggered attention. Provider turns one snapshot
 * into a gauge plus text lines, and keeps a parallel list of strings that becomes the card's
 * automation name.
 */
using Microsoft.UI;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using EvdeVio.Presentation;
using EvdeVio.Presentation.Usage;
using SelvaVia.Shared.Usage;
using Windows.UI.ViewManagement;
using static Microsoft.UI.Reactor.Factories;
using static Microsoft.UI.Reactor.ElementExtensions;
using static Microsoft.UI.Reactor.GridExtensions;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace EvdeVio.Pages.Usage;

internal sealed class UsageProvidersSection : Component<UsageProvidersProps>
{
    public override Element Render()
    {
        // all starts false, so only the first four providers show until the toggle button flips
        // it.
        var (all, setAll) = UseState(false);
        var read = Props.State.Providers;
        // One timestamp is used for both the attention set and each card's attention window, so
        // they are judged at the same instant.
        var now = DateTimeOffset.Now;
        var attention = UsageInsights.Attention(Props.State, now).ToHashSet();
        // Sorts by each provider's largest UsedPercent, descending. A provider with no windows
        // gets -1, so it sinks below any provider with windows. A null load value gives an empty
        // list.
        var providers = read.Value?.Providers.OrderByDescending(provider =>
            provider.Windows.Count > 0 ? provider.Windows.Max(window => window.UsedPercent) : -1).ToList()
            ?? [];
        // Providers in the attention set get their attention window and the rest get null. Keys
        // use provider.Provider, so cards keep their identity when the order changes.
        var rows = new List<Element>(
            providers.Take(all ? providers.Count : 4)
                .Select(provider => Provider(
                    provider,
                    attention.Contains(provider)
                        ? UsageProviderAttention.HighestWindow(provider, now)
                        : null)
                    .WithKey(provider.Provider)));
        // Each note is inserted at index 0, so the last inserted ends up on top: refreshing, then
        // the offline time, then the failure note, all above the cards.
        if (read.Phase == UsageLoadPhase.Failed)
            rows.Insert(0, UsageUi.Note(UsageUi.S("Usage_Providers_Unavailable")).WithKey("failed"));
        if (Props.State.Availability == UsageAvailability.Disconnected && read.Value?.UpdatedAt is { } lastKnownAt)
            rows.Insert(0, UsageUi.Note(
                UsageUi.F("Usage_LastKnownFormat", lastKnownAt.ToLocalTime().ToString("t", UsageUi.Culture))).WithKey("offline"));
        if (read.Value?.Refreshing == true)
            rows.Insert(0, UsageUi.Note(UsageUi.S("Usage_Providers_Refreshing")).WithKey("refreshing"));
        // The placeholder says loading while the read is loading, and empty otherwise.
        if (providers.Count == 0)
        {
            rows.Add(UsageUi.EmptyText(
                UsageUi.S(read.IsLoading ? "Usage_Providers_Loading" : "Usage_Providers_Empty"),
                "UsageProvidersEmpty").WithKey("empty"));
        }
        // Example: with 6 providers collapsed, 4 cards show and the button counts 2 more. With 4
        // or fewer providers, no button is added.
        if (providers.Count > 4)
        {
            var label = all
                ? UsageUi.S("Usage_ShowLess")
                : UsageUi.F("Usage_ShowMoreFormat", UsageUi.Count(providers.Count - 4));
            rows.Add(UsageUi.SubtleButton(
                    label,
                    () => setAll(!all),
                    "UsageProvidersMore")
                .WithKey("more"));
        }
        return UsageUi.Section(
            UsageUi.S("Usage_Providers_Title"),
            null,
            null,
            VStack(spacing: 8, rows.ToArray()),
            automationId: "UsageProviders");
    }

    /// <summary>
    /// Builds one card with a 56-pixel gauge beside a text stack. textLines mirrors cardLines as
    /// strings for the automation name, but the no-quota note is left out of it.
    /// </summary>
    private Element Provider(
        ProviderUsageSnapshot provider,
        ProviderUsageWindow? attentionWindow)
    {
        var windows = provider.Windows.OrderByDescending(window => window.UsedPercent).ToList();
        // The gauge uses the attention window when one is given, otherwise the top window,
        // otherwise a dash.
        var highest = attentionWindow ?? windows.FirstOrDefault();
        // UsedPercent is on a 0-100 scale and is divided by 100 before formatting, so 85 becomes
        // 0.85.
        var percent = highest is null
            ? UsageUi.Dash
            : UsageFormat.Percent(highest.UsedPercent / 100, UsageUi.Culture);
        var textLines = new List<string> { provider.DisplayName };
        var cardLines = new List<Element>
        {
            TextBlock(provider.DisplayName)
                .FontWeight(FontWeights.SemiBold)
                .TextWrapping(TextWrapping.WrapWholeWords)
                .WithKey("name"),
        };
        if (!string.IsNullOrEmpty(provider.Plan))
        {
            textLines.Add(provider.Plan);
            cardLines.Add(UsageUi.Note(provider.Plan).WithKey("plan"));
        }
        // Each line joins the window's label, group label, percent and reset text with a middle
        // dot, skipping empty parts. Its key is the window's position in the sorted list.
        foreach (var (window, index) in windows.Select((window, index) => (window, index)))
        {
            var reset = window.ResetAt is { } resetAt
                ? UsageUi.F("Usage_ResetAtFormat", UsageUi.FriendlyDate(resetAt))
                : "";
            var lines = string.Join(" · ", new[]
            {
                window.Label,
                window.GroupLabel,
                UsageFormat.Percent(window.UsedPercent / 100, UsageUi.Culture),
                reset,
            }.Where(value => !string.IsNullOrEmpty(value)));
            textLines.Add(lines);
            cardLines.Add(UsageUi.Note(lines).WithKey("window:" + index));
        }
        foreach (var (item, index) in provider.Billing.Select((billing, index) => (billing, index)))
        {
            // A missing label falls back to a resource key built from the billing type. With a
            // limit, the line shows the amount against the budget in the same unit.
            var label = item.Label ?? UsageUi.S($"Usage_Providers_Billing_{item.Type}");
            var amount = Money(item.Amount, item.Unit);
            var line = item.Limit is { } limit
                ? $"{label}: {UsageUi.F("Usage_Providers_BudgetFormat", amount, Money(limit, item.Unit))}"
                : $"{label}: {amount}";
            textLines.Add(line);
            cardLines.Add(UsageUi.Note(line).WithKey("billing:" + index));
        }
        if (!string.IsNullOrEmpty(provider.Summary))
        {
            textLines.Add(provider.Summary);
            cardLines.Add(UsageUi.Note(provider.Summary).WithKey("summary"));
        }
        // The no-quota note appears only when there is no error, no windows and no billing items.
        if (!string.IsNullOrEmpty(provider.Error))
        {
            textLines.Add(provider.Error);
            cardLines.Add(TextBlock(provider.Error)
                .Foreground(UsageUi.Critical)
                .TextWrapping(TextWrapping.WrapWholeWords)
                .WithKey("error"));
        }
        else if (windows.Count == 0 && provider.Billing.Count == 0)
        {
            cardLines.Add(UsageUi.Note(UsageUi.S("Usage_Providers_NoQuota")).WithKey("noquota"));
        }
        // For a provider that needs attention, cardLines[0] is replaced by a grid holding a
        // trimmed name and a caution badge, and an inspect button is appended.
        if (attentionWindow is not null)
        {
            var summary = UsageUi.F(
                "Usage_AllowanceWarningFormat",
                provider.DisplayName,
                percent);
            textLines.Add(UsageUi.S("Usage_NearLimit") + ". " + summary);
            cardLines[0] = Grid(
                    [GridSize.Star(), GridSize.Auto],
                    [GridSize.Auto],
                    TextBlock(provider.DisplayName)
                        .FontWeight(FontWeights.SemiBold)
                        .AutomationId("UsageProviderName_" + provider.Provider)
                        .TextWrapping(TextWrapping.NoWrap)
                        .TextTrimming(TextTrimming.CharacterEllipsis)
                        .ToolTip(provider.DisplayName)
                        .VAlign(VerticalAlignment.Center)
                        .Margin(0, 0, 8, 0)
                        .Grid(row: 0, column: 0),
                    PageHero.AttentionBadge(
                            "UsageNearLimit_" + provider.Provider,
                            UsageUi.S("Usage_NearLimit"),
                            summary,
                            "\uE7BA",
                            PageHeroTone.Caution,
                            !new UISettings().AnimationsEnabled,
                            null)
                        .Grid(row: 0, column: 1))
                .HAlign(HorizontalAlignment.Left)
                .WithKey("name");
            // The button is enabled only when the state holds a dashboard.
            cardLines.Add(Button(
                        TextBlock(UsageUi.S("Usage_SeeUsing"))
                            .TextWrapping(TextWrapping.WrapWholeWords),
                        () => Props.Controller.InspectProvider(provider.Provider))
                    .IsEnabled(Props.State.Dashboard is not null)
                    .AutomationName(UsageUi.F("Usage_SeeUsingProviderFormat", provider.DisplayName))
                    .AutomationId("UsageInspectProvider_" + provider.Provider)
                    .HAlign(HorizontalAlignment.Left)
                    .WithKey("inspect"));
        }
        // Usage is clamped to 0-100, so 130 draws a full ring and -5 an empty one. The centred
        // text is hidden from accessibility because the ring's automation name already carries the
        // percent.
        Element gauge = highest is not null
            ? Grid(
                    [GridSize.Auto],
                    [GridSize.Auto],
                    ProgressRing(Math.Clamp(highest.UsedPercent, 0, 100))
                        .Size(56, 56)
                        .Foreground(attentionWindow is null ? UsageUi.Accent : UsageUi.Caution)
                        .AutomationName(UsageUi.F("Usage_AllowanceWarningFormat", provider.DisplayName, percent)),
                    TextBlock(percent)
                        .FontSize(12)
                        .HAlign(HorizontalAlignment.Center)
                        .VAlign(VerticalAlignment.Center)
                        .AccessibilityHidden())
                : Border(
                        TextBlock(UsageUi.Dash)
                            .HAlign(HorizontalAlignment.Center)
                            .VAlign(VerticalAlignment.Center))
                    .Size(56, 56)
                    .CornerRadius(28)
                    .WithBorder(UsageUi.CardStroke, 2);
        return Border(
                Grid(
                    [GridSize.Auto, GridSize.Star()],
                    [GridSize.Auto],
                    gauge.VAlign(VerticalAlignment.Center).Margin(0, 0, 16, 0).Grid(row: 0, column: 0),
                    VStack(spacing: 4, cardLines.ToArray()).Grid(row: 0, column: 1)))
            .Padding(12)
            .CornerRadius(8)
            .Background(UsageUi.CardFill)
            .WithBorder(UsageUi.CardStroke, 1)
            .AutomationName(string.Join(", ", textLines))
            .AutomationId("UsageProvider_" + provider.Provider);
    }

    /// <summary>
    /// USD amounts go through the cost formatter. Any other unit shows as a two-decimal number in
    /// the UI culture, followed by the unit.
    /// </summary>
    private static string Money(double amount, string unit) => unit == "USD"
        ? UsageUi.Cost(amount)
        : UsageUi.F("Usage_Providers_CreditsFormat", amount.ToString("N2", UsageUi.Culture), unit);
}
