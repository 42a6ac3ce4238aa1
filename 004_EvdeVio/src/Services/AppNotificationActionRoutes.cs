/*
 * Chat builds a route from the trimmed, escaped key, and TryGetChatSessionKey reverses it,
 * matching the prefix regardless of case.
 */
namespace EvdeVio.Services;

/// <summary>Action routes of app notifications: "chat?session=KEY" opens that chat session.</summary>
internal static class AppNotificationActionRoutes
{
    private const string ChatPrefix = "chat?session=";

    public static string Chat(string sessionKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);
        return ChatPrefix + Uri.EscapeDataString(sessionKey.Trim());
    }

    public static bool TryGetChatSessionKey(string? route, out string? sessionKey)
    {
        // A route holding only the prefix gives an empty key, so false is returned.
        sessionKey = route?.StartsWith(ChatPrefix, StringComparison.OrdinalIgnoreCase) == true
            ? Uri.UnescapeDataString(route[ChatPrefix.Length..])
            : null;
        return !string.IsNullOrWhiteSpace(sessionKey);
    }
}
