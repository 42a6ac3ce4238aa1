using System.Linq;

namespace SelvaVia.Chat;

/// <summary>
/// A page of chat history plus the two cursor directions the scroll handler
/// needs. PrevBefore is the index to pass to FetchMessagesPrevAsync when the
/// user scrolls up past the start of what we've rendered; NextSince is the
/// count to pass to FetchMessagesAsync / FetchMessagesSinceAsync when we
/// want newer events (the legacy name stays for the delta backfill path).
///
/// HasMore reports whether the server has anything outside this page in the
/// direction of the renderer's cursor. For an initial load (no cursor) it is
/// true whenever startIndex &gt; 0 — i.e. there is older history before this
/// slice. For a prev page (explicit before cursor) it is likewise derived
/// from startIndex &gt; 0. For the since path we conservatively report
/// page.length &gt;= limit — pagination pressure exists iff we filled the
/// window. The renderer uses HasMore to decide whether to keep fetching or
/// to pin a terminal banner.
/// </summary>
public record ChatHistoryPage(
    ChatEvent[] Events,
    int NextSince,
    int PrevBefore,
    bool HasMore
);
