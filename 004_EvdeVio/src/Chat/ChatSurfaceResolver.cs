using System.Text.RegularExpressions;

namespace EvdeVio.Chat;

/// <summary>
/// Pure helpers for the native/legacy WebChat surface decision, kept free of
/// WinUI/WebView dependencies so they are testable without the Windows projection.
/// </summary>
public static class ChatSurfaceResolver
{
    /// <summary>
    /// Resolves the legacy WebChat setting, applying any debug override for the
    /// workspace chat surface.
    /// </summary>
    public static bool UseLegacyWebChat(bool useLegacyWebChatSetting)
        => DebugChatSurfaceOverrides.ResolveUseLegacy(DebugChatSurfaceOverrides.WorkspaceChat, useLegacyWebChatSetting);

    /// <summary>
    /// A pending (but not yet server-known) draft forces the native path because the
    /// legacy WebChat URL cannot carry it — otherwise Retry would drop the prompt.
    /// Unsent composer content forces native too, for the same reason: reconciling settings
    /// navigates away in legacy mode and that would silently discard the user's typed prompt.
    /// </summary>
    public static bool ShouldUseLegacyWebChat(bool legacySurfaceRequested, bool hasPendingDraft, bool hasUnsentComposerContent = false)
        => legacySurfaceRequested && !hasPendingDraft && !hasUnsentComposerContent;

    public static string BuildChatUrlForSession(string chatUrl, string sessionKey)
    {
        // Null, empty or whitespace arguments throw.
        ArgumentException.ThrowIfNullOrWhiteSpace(chatUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionKey);
        // Strips every existing session parameter so only one remains. For example,
        // "…/chat?x=1&session=a" becomes "…/chat?x=1".
        var withoutSession = Regex.Replace(chatUrl, @"\?session=[^&]*(?:&session=[^&]*)*&(?!session=)|[&?]session=[^&]*", m => m.Value.EndsWith('&') ? "?" : "");
        // Append with "&" when a query remains, otherwise start one with "?".
        var separator = withoutSession.Contains('?') ? "&" : "?";
        // The key is percent-escaped, so "a/b" is sent as "a%2Fb".
        return withoutSession + separator + "session=" + Uri.EscapeDataString(sessionKey);
    }

    /// <summary>
    /// Builds the legacy web chat URL for a gateway, or <c>null</c> when it cannot be built.
    /// </summary>
    public static string? BuildChatUrl(string? gatewayUrl, string? token)
        => Helpers.GatewayChatUrlBuilder.TryBuildChatUrl(gatewayUrl ?? string.Empty, token ?? string.Empty, out var chatUrl, out _)
            ? chatUrl
            : null;
}
