/*
 * Picks the thinking profile for a chat thread by trying three sources in order: the thread's own
 * context profile, then its defaults' profile if the identities agree, then the first catalog
 * entry with matching provider and model. Returns null when no source yields one.
 */
using System.Linq;
using SelvaVia.Shared;

namespace SelvaVia.Chat;

/// <summary>
/// Provider-neutral identity-gated resolution for ChatView thinking context.
/// </summary>
public static class ChatThinkingProfile
{
    public static ThinkingProfile? Resolve(ChatThread thread, System.Collections.Generic.IReadOnlyList<ChatModelChoice>? catalog)
    {
        // With no stored context, the thread's provider and model form an identity with a null
        // runtime id and no profile.
        ThinkingContext effectiveContext = thread.ThinkingContext
            ?? new ThinkingContext(new ThinkingIdentity(thread.ModelProvider, thread.Model, null), null);
        if (effectiveContext.Profile is { } profile)
        {
            return profile;
        }

        // An empty provider or model on the thread counts as a wildcard, while set values must
        // equal the defaults' values and the identities must also be compatible.
        if (thread.ThinkingDefaults is { } defaultContext
            && (string.IsNullOrEmpty(effectiveContext.Identity.Provider)
                || effectiveContext.Identity.Provider == defaultContext.Identity.Provider)
            && (string.IsNullOrEmpty(effectiveContext.Identity.Model)
                || effectiveContext.Identity.Model == defaultContext.Identity.Model)
            && effectiveContext.Identity.IsCompatibleWith(defaultContext.Identity)
            && defaultContext.Profile is { } defaultProfile)
        {
            return defaultProfile;
        }

        // The lookup falls back to the defaults' identity only when both provider and model are
        // empty.
        ThinkingIdentity? target = string.IsNullOrEmpty(effectiveContext.Identity.Model)
            && string.IsNullOrEmpty(effectiveContext.Identity.Provider)
                ? thread.ThinkingDefaults?.Identity
                : effectiveContext.Identity;
        if (target?.Provider is null || target.Model is null || catalog is null)
        {
            return null;
        }

        // The compatibility check uses an identity that carries only the thread's runtime id.
        return catalog
            .Select(choice => choice.ThinkingContext)
            .FirstOrDefault(candidate => candidate is not null
                && candidate.Identity.Provider == target.Provider
                && candidate.Identity.Model == target.Model
                && new ThinkingIdentity(null, null, effectiveContext.Identity.RuntimeId).IsCompatibleWith(candidate.Identity))?
            .Profile;
    }
}
