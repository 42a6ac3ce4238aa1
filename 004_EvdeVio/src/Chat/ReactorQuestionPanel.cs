namespace EvdeVio.Chat;

/// <summary>Strings of the question cards and the panels beside them.</summary>
internal static class ReactorQuestionPanel
{
    /// <summary>The coordinator's fixed error texts, each with its resource key.</summary>
    private static readonly Dictionary<string, string> s_errorKeys = new(StringComparer.Ordinal)
    {
        [ChatQuestionCoordinator.ReadError] = "Chat_Questions_ReadFailed",
        ["The answer was not confirmed. Checking its status."] = "Chat_Questions_Unconfirmed",
        ["This question is expired or disconnected."] = "Chat_Questions_Expired",
        ["Choose a valid answer for each question."] = "Chat_Questions_Invalid",
        ["Could not submit your answer. Try again."] = "Chat_Questions_SendFailed",
        ["This question is being resolved. Checking its status."] = "Chat_Questions_Resolving",
    };

    internal static string L(string key, string fallback) => ChatMarkdownPresentation.Localized(key, fallback);

    /// <summary>A known error in the app's language; any other text as it came.</summary>
    internal static string ErrorText(string error) =>
        s_errorKeys.TryGetValue(error, out var key) ? L(key, error) : error;
}
