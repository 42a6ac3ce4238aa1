/*
 * Builds the transcript-search panel of the sessions hub as a declarative element tree, drawn from
 * the shared state and controller in the view context. Render builds a header with the query, a
 * scope pill summing up the agent and status filters, and a close button. It then picks one body
 * by priority: a disconnected notice, a progress indicator, an error bar with retry, the result
 * list, or an idle hint. Results yields optional notices about indexing and excluded archived
 * transcripts, then either an empty state or a match count followed by one card per hit.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Shared;
using SelvaVia.Shared.Sessions;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Sessions;

/// <summary>
/// Stateless renderer: every call rebuilds the panel from the context, so nothing is cached between
/// renders.
/// </summary>
internal static class SessionsHubSearchView
{
    /// <summary>
    /// Shared icon for the disconnected, idle and no-match empty states, so they look alike.
    /// </summary>
    private const string SearchGlyph = "\uE721";

    /// <summary>
    /// T and F forward to the presentation helpers for localized text; F also fills the
    /// placeholders from args.
    /// </summary>
    private static string T(string key) => SessionsHubPresentation.T(key);
    private static string F(string key, params object[] args) => SessionsHubPresentation.F(key, args);

    /// <summary>
    /// The titles map turns session keys into display titles; it is checked first when labeling
    /// each hit card.
    /// </summary>
    public static Element Render(
        SessionsHubViewContext context,
        IReadOnlyDictionary<string, string> titles)
    {
        var state = context.State;
        var controller = context.Controller;
        var search = state.Transcript;
        // The scope text is worked out once per render and shown in the header pill next to the
        // query.
        string scope = ScopeText(state);

        var stack = new List<Element>
        {
            Grid(
                columns: [GridSize.Star(1), GridSize.Auto],
                rows: [GridSize.Auto],
                HStack(8,
                    TextBlock(F("MessagesMatching", search.Query))
                        .FontSize(16)
                        .FontWeight(FontWeights.SemiBold)
                        .VAlign(VerticalAlignment.Center),
                    SessionsHubView.Pill(scope, "blue", null, "SessionsHubTranscriptScope")
                        .VAlign(VerticalAlignment.Center)
                ).Grid(row: 0, column: 0),
                SessionsHubView.IconButton(
                        "\uE711",
                        T("CloseSearch"),
                        () => controller.SetTranscriptOpen(false),
                        automationId: "SessionsHubTranscriptClose")
                    .Grid(row: 0, column: 1))
        };

        // The order of these branches matters. A lost connection hides any search in progress, any
        // error and any earlier result. Searching likewise hides a stale error or result.
        if (!state.IsConnected)
        {
            stack.Add(SessionsHubView.EmptyState(
                SearchGlyph,
                T("TranscriptTitle"),
                T("TranscriptNeedsConnection"),
                automationId: "SessionsHubTranscriptDisconnected"));
        }
        else if (search.IsSearching)
        {
            stack.Add(HStack(12,
                    ProgressRing().Size(20, 20).IsActive(true),
                    TextBlock(T("Searching")).VAlign(VerticalAlignment.Center))
                .Margin(0, 24)
                .HAlign(HorizontalAlignment.Center)
                .LiveRegion(AutomationLiveSetting.Polite)
                .AutomationId("SessionsHubTranscriptSearching"));
        }
        else if (search.Error is { } error)
        {
            // Retry starts a new search and discards the returned task. The bar can't be closed,
            // so it stays until the state changes.
            stack.Add((InfoBar(
                    T("TranscriptFailed"),
                    error) with
                {
                    IsOpen = true,
                    ActionButtonContent = T("Retry"),
                    OnActionButtonClick = () => _ = controller.RunTranscriptSearchAsync()
                })
                .Severity(InfoBarSeverity.Error)
                .IsClosable(false)
                .AutomationId("SessionsHubTranscriptError"));
        }
        else if (search.Result is { } result)
        {
            // Results yields several elements, which go flat into the same stack under the header.
            stack.AddRange(Results(context, result, titles));
        }
        else
        {
            stack.Add(SessionsHubView.EmptyState(
                SearchGlyph,
                T("TranscriptTitle"),
                T("TranscriptHint"),
                automationId: "SessionsHubTranscriptIdle"));
        }

        // The stack is padded on the right and bottom, wrapped in a scroll view and placed in the
        // hub stage with the id "SessionsHubTranscript".
        return SessionsHubView.Stage(ScrollView(
                    VStack(10, stack.ToArray())
                        .Padding(0, 0, 8, 8)),
                "SessionsHubTranscript")
            .Margin(0, 0, 0, 8);
    }

    /// <summary>
    /// Builds "agent · status" from the current filters. An agent id with no matching entry in
    /// state.Agents shows the raw id. Any status other than Archived or All reads as Active. For
    /// example, AgentId "a1" with no matching agent and Status All gives "a1 · " followed by the
    /// All text.
    /// </summary>
    private static string ScopeText(SessionsHubState state)
    {
        string agent = state.Filters.AgentId is { } id
            ? state.Agents.FirstOrDefault(a => a.Id == id)?.Name ?? id
            : T("AllAgents");
        string status = state.Filters.Status switch
        {
            SessionArchiveFilter.Archived => T("StatusArchived"),
            SessionArchiveFilter.All => T("StatusAll"),
            _ => T("StatusActive")
        };
        List<string> parts = [agent, status];
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Iterator: its elements are only built when Render's AddRange enumerates them, so each render
    /// reads the state and result at that moment.
    /// </summary>
    private static IEnumerable<Element> Results(
        SessionsHubViewContext context,
        SessionSearchResult result,
        IReadOnlyDictionary<string, string> titles)
    {
        var state = context.State;

        // The indexing notice comes before the matches, not in place of them, so hits found so far
        // still show.
        if (result.Indexing)
        {
            yield return (InfoBar(
                    T("TranscriptIndexingTitle"),
                    T("TranscriptIndexingBody")) with { IsOpen = true })
                .Severity(InfoBarSeverity.Informational)
                .IsClosable(false)
                .AutomationId("SessionsHubTranscriptIndexing");
        }

        if (result.ArchivedTranscriptsExcluded > 0)
        {
            // A count of exactly 1 uses the singular key; any larger count, such as 3, is passed
            // to the plural format.
            string notice = result.ArchivedTranscriptsExcluded == 1
                ? T("TranscriptArchivedExcludedOne")
                : F(
                    "TranscriptArchivedExcludedMany",
                    result.ArchivedTranscriptsExcluded);
            yield return (InfoBar(null, notice) with
                {
                    IsOpen = true
                })
                .Severity(InfoBarSeverity.Informational)
                .IsClosable(false)
                .AutomationId("SessionsHubTranscriptArchived");
        }

        // An empty hit list stops the iterator here, after any notices, so neither the count line
        // nor any cards appear.
        if (result.Hits.Count == 0)
        {
            yield return SessionsHubView.EmptyState(
                SearchGlyph,
                T("TranscriptNoMatchesTitle"),
                F("TranscriptNoMatchesBody", state.Transcript.Query),
                automationId: "SessionsHubTranscriptEmpty");
            yield break;
        }

        string matchCount = result.Hits.Count == 1
            ? T("TranscriptMatchOne")
            : F("TranscriptMatchMany", result.Hits.Count);
        // A truncated result adds a suffix to the count. For 2 hits it reads as the plural match
        // text, then " · ", then the truncated text.
        string countText = result.Truncated
            ? $"{matchCount} · {T("TranscriptTruncated")}"
            : matchCount;
        yield return TextBlock(countText)
            .FontSize(12)
            .FontWeight(FontWeights.SemiBold)
            .LiveRegion(AutomationLiveSetting.Polite)
            .AutomationId("SessionsHubTranscriptCount");

        // Titles for sessions returned with the result. These cover hits whose session isn't in
        // the caller's map. With no returned sessions an empty map is used, so the lookup simply
        // misses.
        IReadOnlyDictionary<string, string> extraRows =
            result.Sessions.Count > 0
                ? SessionsHubPresentation.Titles(result.Sessions)
                : new Dictionary<string, string>();

        // Each hit's position is kept for its automation ids and as a fallback part of its element
        // key.
        foreach (var (hit, index) in result.Hits.Select((hit, index) => (hit, index)))
        {
            // Title lookup order: the caller's titles, then titles of sessions from the result,
            // then the bare session key.
            string sessionTitle = titles.TryGetValue(hit.SessionKey, out string? loaded)
                ? loaded
                : extraRows.TryGetValue(hit.SessionKey, out string? extra)
                    ? extra
                    : hit.SessionKey;
            // True only when the hit's session is among the rows now listed. Only then is the Show
            // details button added.
            bool visible = state.Rows.Any(row => row.Key == hit.SessionKey);
            // A timestamp of zero or below gives an empty string, so the header shows the role
            // alone with no separator.
            string relative = hit.Timestamp > 0
                ? SessionsHubPresentation.RelativeTime(
                    hit.Timestamp,
                    context.NowUtc)
                : "";
            // Any role other than exactly "user" is labeled as assistant.
            string role = hit.Role == "user"
                ? T("RoleUser")
                : T("RoleAssistant");
            // Session info comes from the listed rows first, then from the sessions in the result.
            // If neither has it, the card gets no agent and no color strip.
            SessionInfo? hitSession =
                state.Rows.FirstOrDefault(row => row.Key == hit.SessionKey) ??
                result.Sessions.FirstOrDefault(row => row.Key == hit.SessionKey);
            string? agentId = hitSession is null
                ? null
                : SessionDisplayResolver.Resolve(hitSession).AgentId;
            SessionsHubAgent? agent = agentId is null
                ? null
                : state.Agents.FirstOrDefault(entry => entry.Id == agentId);
            string? colorHex = SessionAppearance.NormalizeColor(hitSession?.Color);
            // User messages get a fixed icon tile. Others get the agent avatar, seeded with the
            // agent id or, failing that, the session key.
            Element roleAvatar = hit.Role == "user"
                ? SessionsHubView.IconTile("\uE77B", "cyan", 32)
                : SessionsHubView.AgentAvatar(
                    agent,
                    agentId ?? hit.SessionKey,
                    32);
            // The card grid has a 4-pixel strip column, an avatar column and a content column. The
            // strip is only drawn when the session color normalizes to a value; otherwise an empty
            // element fills the column. The element key joins the session key with the message id,
            // or the index when the id is null, so hits from one session stay distinct across
            // renders.
            yield return SessionsHubView.Card(
                    Grid(
                        columns: [
                            GridSize.Px(4),
                            GridSize.Auto,
                            GridSize.Star(1)
                        ],
                        rows: [GridSize.Auto],
                        (colorHex is null
                            ? Empty()
                            : Border(Empty())
                                .Width(4)
                                .CornerRadius(2)
                                .Background(SessionsHubView.Strong(colorHex))
                                .Margin(0, 10, 0, 10)
                                .AccessibilityView(AccessibilityView.Raw))
                                .Grid(row: 0, column: 0),
                        roleAvatar
                            .VAlign(VerticalAlignment.Top)
                            .Margin(left: 10, top: 12)
                            .Grid(row: 0, column: 1),
                        VStack(6,
                            Grid(
                                columns: [GridSize.Star(1), GridSize.Auto],
                                rows: [GridSize.Auto],
                                TextBlock(sessionTitle)
                                    .FontWeight(FontWeights.SemiBold)
                                    .TextTrimming(TextTrimming.CharacterEllipsis)
                                    .Grid(row: 0, column: 0),
                                TextBlock(relative.Length == 0
                                        ? role
                                        : role + " · " + relative)
                                    .FontSize(12)
                                    .Foreground(Theme.SecondaryText)
                                    .Margin(left: 12)
                                    .Grid(row: 0, column: 1)
                            ),
                            TextBlock(hit.Snippet)
                                .TextWrapping(TextWrapping.Wrap)
                                .MaxLines(4)
                                .IsTextSelectionEnabled(true),
                            TextBlock(hit.SessionKey)
                                .FontSize(11)
                                .Foreground(Theme.TertiaryText)
                                .TextTrimming(TextTrimming.CharacterEllipsis),
                            HStack(8,
                                Button(
                                        T("OpenInChat"),
                                        () => context.Controller.OpenInChat(hit.SessionKey))
                                    .AutomationName(
                                        F("OpenInChatNamed", sessionTitle))
                                    .AutomationId(
                                        $"SessionsHubTranscriptOpen:{index}"),
                                visible
                                    ? Button(
                                            T("ShowDetails"),
                                            () => SessionsHubSessionsView.RevealDetails(
                                                context,
                                                hit.SessionKey))
                                        .AutomationName(
                                            F(
                                                "ShowDetailsNamed",
                                                sessionTitle))
                                        .AutomationId(
                                            $"SessionsHubTranscriptDetails:{index}")
                                    : Empty()
                            )
                        ).Padding(12).Grid(row: 0, column: 2)))
                .AutomationName($"{sessionTitle}: {hit.Snippet}")
                .AutomationId(
                    $"SessionsHubTranscriptHit:{index}")
                .WithKey("hit:" + hit.SessionKey + ":" + (hit.MessageId ?? index.ToString()));
        }
    }
}
