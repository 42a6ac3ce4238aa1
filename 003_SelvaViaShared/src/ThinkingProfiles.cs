/*
 * Records describing the thinking levels a model offers and the model identity a profile applies
 * to. ThinkingIdentity treats blank fields as wildcards when matching. ThinkingContext pairs an
 * identity with a profile and carries internal fields for the identity, session and agent the
 * profile was served for.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace SelvaVia.Shared;

public sealed record ThinkingLevelOption(string Id, string Label);

public sealed record ThinkingProfile(
    ImmutableArray<ThinkingLevelOption>? Levels = null,
    string? Default = null)
{
    /// <summary>
    /// Profiles are equal when Default matches and Levels are both null, both uninitialised arrays,
    /// or hold equal options in the same order. ImmutableArray's own equality would compare array
    /// references instead.
    /// </summary>
    public bool Equals(ThinkingProfile? other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        if (other is null || Default != other.Default)
        {
            return false;
        }
        if (Levels is not { } levels)
        {
            return other.Levels is null;
        }

        return other.Levels is { } otherLevels &&
            levels.IsDefault == otherLevels.IsDefault &&
            (levels.IsDefault || levels.AsSpan().SequenceEqual(otherLevels.AsSpan()));
    }

    /// <summary>
    /// Mirrors Equals by hashing the null and uninitialised flags and then each option in order, so
    /// equal profiles hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = default;
        hash.Add(Default);
        hash.Add(Levels.HasValue);
        if (Levels is { } levels)
        {
            hash.Add(levels.IsDefault);
            if (!levels.IsDefault)
            {
                foreach (ThinkingLevelOption level in levels)
                {
                    hash.Add(level);
                }
            }
        }
        return hash.ToHashCode();
    }
}

/// <summary>
/// Model identity that scopes a served thinking-profile. Absent fields behave
/// as wildcards; present fields must match exactly (Runtime Id after trimming).
/// </summary>
public sealed record ThinkingIdentity(
    string? Provider = null,
    string? Model = null,
    string? RuntimeId = null)
{
    public bool IsCompatibleWith(ThinkingIdentity other)
    {
        return Compatible(Provider, other.Provider) &&
            Compatible(Model, other.Model) &&
            Compatible(RuntimeId?.Trim(), other.RuntimeId?.Trim());
    }

    /// <summary>
    /// Null or empty on either side matches anything, so null against "x" is compatible but "a"
    /// against "b" is not. A RuntimeId that is all whitespace trims to empty and also matches
    /// anything.
    /// </summary>
    private static bool Compatible(string? left, string? right) =>
        string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right) || left == right;
}

/// <summary>
/// Identity and profile of a thinking snapshot, together with the identity,
/// session and agent the profile was served for.
/// </summary>
public sealed record ThinkingContext(
    ThinkingIdentity Identity,
    ThinkingProfile? Profile = null)
{
    /// <summary>
    /// Defaults to the constructor's Identity unless an initializer sets it.
    /// </summary>
    internal ThinkingIdentity ProfileIdentity { get; init; } = Identity;

    internal string? ProfileSessionId { get; init; }

    internal string? ProfileAgentId { get; init; }
}
