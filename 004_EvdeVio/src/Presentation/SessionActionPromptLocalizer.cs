using SelvaVia.Shared.Sessions;
using EvdeVio.Helpers;

namespace EvdeVio.Presentation;

/// <summary>The planner's confirmation prompt in the app's language (SessionActionPrompt_&lt;Kind&gt;_ConfirmLabel).</summary>
internal static class SessionActionPromptLocalizer
{
    public static SessionActionPrompt Localize(SessionActionPrompt prompt)
        => prompt with { ConfirmLabel = LocalizationHelper.GetString($"SessionActionPrompt_{prompt.Kind}_ConfirmLabel") };
}
