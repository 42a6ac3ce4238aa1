namespace EvdeVio.Chat;

/// <summary>
/// Debug overrides of the chat surface a window uses: SELVAVIA_DEBUG_CHAT_SURFACE_&lt;surface&gt; set to
/// "legacy" or "native" wins over the setting.
/// </summary>
internal static class DebugChatSurfaceOverrides
{
    internal const string WorkspaceChat = "WORKSPACE_CHAT";

    internal static bool ResolveUseLegacy(string surface, bool useLegacySetting)
        => Environment.GetEnvironmentVariable("SELVAVIA_DEBUG_CHAT_SURFACE_" + surface)?.Trim().ToLowerInvariant() switch
        {
            "legacy" => true,
            "native" => false,
            _ => useLegacySetting,
        };
}
