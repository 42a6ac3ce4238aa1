/*
 * Supplies the chat landing panel with its starter suggestions, relative "last used" labels, the
 * agent identity to display, and a short list of recent chats. Every member is static and keeps no
 * state. ParseAgentIdentity checks a Gateway JSON response and builds the ChatAgentIdentity that
 * AgentIdentity can take as its hydrated fallback.
 */
using System.Text.Json;

namespace EvdeVio.Chat;

/// <summary>Mockup-backed composition data for the native chat landing panel.</summary>
internal static class ChatWelcomePresentation
{
    internal const int RecentChatLimit = 5;

    /// <summary>
    /// Id is what Suggestions filters on. Key names the text entry for each starter.
    /// </summary>
    private static readonly (string Id, string Key)[] AllSuggestions =
    [
        ("whatCanYouDo", "Chat_Welcome_WhatCanYouDo"),
        ("summarizeRecentSessions", "Chat_Welcome_SummarizeRecentSessions"),
        ("configureChannel", "Chat_Welcome_ConfigureChannel"),
        ("checkSystemHealth", "Chat_Welcome_CheckSystemHealth"),
    ];

    /// <summary>
    /// Returns the shared static array itself when SelvaVia is unavailable. Otherwise it returns a
    /// new three-item array.
    /// </summary>
    internal static IReadOnlyList<(string Id, string Key)> Suggestions(bool askSelvaViaAvailable)
    {
        // When Ask SelvaVia is available, the system-health starter is dropped.
        return !askSelvaViaAvailable
            ? AllSuggestions
            : AllSuggestions.Where(suggestion => suggestion.Id != "checkSystemHealth").ToArray();
    }

    internal static string LastUsed(DateTimeOffset? updated, DateTimeOffset now)
    {
        // A null timestamp gives an empty label.
        if (updated is not { } timestamp) return "";
        var age = now - timestamp;
        // A future timestamp has a negative age, so it also reads as just now.
        if (age.TotalMinutes < 1) return EvdeVio.Helpers.LocalizationHelper.GetString("TimeAgo_JustNow");
        // Counts are truncated, so an age of 90 seconds shows 1 minute.
        if (age.TotalHours < 1) return string.Format(EvdeVio.Helpers.LocalizationHelper.GetString("TimeAgo_MinutesFormat"), (int)age.TotalMinutes);
        // The hours label runs up to 48 hours, so 47.5 hours shows 47 hours and the days label
        // starts at 2.
        if (age.TotalHours < 48) return string.Format(EvdeVio.Helpers.LocalizationHelper.GetString("TimeAgo_HoursFormat"), (int)age.TotalHours);
        if (age.TotalDays < 30) return string.Format(EvdeVio.Helpers.LocalizationHelper.GetString("TimeAgo_DaysFormat"), (int)age.TotalDays);
        // From 30 days on, the label is the short date in local time, formatted by the current
        // culture.
        return timestamp.ToLocalTime().ToString("d");
    }

    internal static EvdeVio.Presentation.WorkspaceAgent AgentIdentity(SelvaVia.Shared.ChatPlacementCatalog catalog, string agentId, ChatAgentIdentity hydrated = null, ChatAgentPresentation currentRoster = null)
    {
        // A null agent id is treated as "main", as RecentChats also does.
        var requested = agentId ?? "main";
        if (currentRoster is not null && string.Equals(currentRoster.AgentId, requested, StringComparison.Ordinal))
        {
            // A matching roster row carries its own resolved emoji and avatar.
            return EvdeVio.Presentation.AgentAvatarPresentation.Compose(requested, null, currentRoster.Name, null, currentRoster.Emoji, null, currentRoster.AvatarUrl, null);
        }
        // The catalog is used only when its AgentId equals the requested id exactly. A null
        // catalog yields no values.
        var current = catalog?.AgentId == requested ? catalog : null;
        // Catalog avatar fields are only used for the session's own agent.
        return EvdeVio.Presentation.AgentAvatarPresentation.Compose(
            requested, null, current?.AgentName, null, current?.AgentEmoji, current?.AgentAvatar, current?.AgentAvatarUrl, hydrated);
    }

    internal static ChatAgentIdentity ParseAgentIdentity(string requestedAgentId, JsonElement response)
    {
        // Throws when the response is not an object, has no non-blank agentId, or names a
        // different agent with case counted.
        if (response.ValueKind != JsonValueKind.Object
            || ReadString(response, "agentId") is not { } returnedAgentId
            || !string.Equals(returnedAgentId, requestedAgentId, StringComparison.Ordinal))
            throw new InvalidDataException("The Gateway returned an identity for a different agent.");
        // The avatar value is used twice: once as an image URL, and once as a text avatar when the
        // emoji gives none.
        var avatar = ReadString(response, "avatar");
        return new(requestedAgentId,
            ReadString(response, "name"),
            EvdeVio.Presentation.AgentAvatarPresentation.ImageUrl(avatar),
            EvdeVio.Presentation.AgentAvatarPresentation.TextAvatar(ReadString(response, "emoji")) ??
                EvdeVio.Presentation.AgentAvatarPresentation.TextAvatar(avatar));
    }

    /// <summary>
    /// Yields the trimmed text only for a string property that is not blank. Missing, non-string,
    /// empty or whitespace values give null.
    /// </summary>
    private static string ReadString(JsonElement response, string name) => response.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
        && property.GetString() is { Length: > 0 } value
        && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    internal static IReadOnlyList<SelvaVia.Chat.ChatThread> RecentChats(IEnumerable<SelvaVia.Chat.ChatThread> threads, string currentThreadId, string agentId)
    {
        // Keeps threads that show activity or token use and that belong to the agent, compared
        // ignoring case. Puts the newest first, with a null UpdatedAt treated as oldest and ties
        // ordered by id. Returns at most RecentChatLimit threads.
        return threads
            .Where(thread => (thread.Activity != SelvaVia.Chat.ChatActivity.None ||
                thread.InputTokens > 0 || thread.OutputTokens > 0 || thread.TotalTokens > 0) &&
                !string.Equals(thread.Id, currentThreadId, StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(thread.Id) && !string.IsNullOrWhiteSpace(thread.Title) &&
                !thread.IsBackground && !thread.IsArchived && !thread.IsChannelSession &&
                string.Equals(thread.AgentId ?? "main", agentId ?? "main", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(thread => thread.UpdatedAt ?? DateTimeOffset.MinValue)
            .ThenBy(thread => thread.Id, StringComparer.Ordinal)
            .Take(RecentChatLimit)
            .ToArray();
    }
}
