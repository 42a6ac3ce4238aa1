/*
 * Holds the session a composed message targets and whether it is ready.
 */
namespace SelvaVia.Chat;

public sealed record ChatComposeTarget(string? SessionKey, bool IsReady, string? AgentId = null)
{
    public static ChatComposeTarget NotReady { get; } = new(SessionKey: null, IsReady: false);
}
