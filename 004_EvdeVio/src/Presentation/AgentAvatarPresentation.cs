/*
 * Builds the roster entry shown for an agent, plus a deterministic fallback face. Compose merges
 * roster fields with a hydrated identity only when its AgentId matches the id exactly, and passes
 * text and image candidates through TextAvatar and ImageUrl. Face hashes the id with Seed and
 * splits the hash into a hue, an eye variant, a mouth variant and a background choice. Colors are
 * converted to RGB through Hsl and Channel.
 */
namespace EvdeVio.Presentation;

using Chat = EvdeVio.Chat;

/// <summary>Renderer-neutral roster avatar values and a stable reasoned fallback.</summary>
internal readonly record struct AgentAvatarColor(byte R, byte G, byte B);

/// <summary>Renderer-neutral fallback avatar appearance.</summary>
internal sealed record AgentAvatarFace(
    int Eye,
    int Mouth,
    AgentAvatarColor Background,
    AgentAvatarColor Pale,
    AgentAvatarColor Ink);

internal static class AgentAvatarPresentation
{
    private const string DefaultAssistantAvatar = "A";
    private const int MaxTextAvatarLength = 8;
    private const int FeatureVariants = 4;
    /// <summary>
    /// Ten hue angles in degrees; Face picks one with the seed modulo the array length.
    /// </summary>
    private static readonly int[] Hues = [8, 32, 48, 82, 142, 174, 202, 232, 272, 322];

    /// <summary>Keeps roster values authoritative and lets only the selected hydrated identity enrich them.</summary>
    internal static WorkspaceAgent Compose(
        string id,
        string latestSessionKey,
        string? rosterName,
        string? rosterIdentityName,
        string? rosterEmoji,
        string? rosterAvatar,
        string? rosterAvatarUrl,
        Chat.ChatAgentIdentity? hydrated)
    {
        // A hydrated identity for a different agent is dropped, so it cannot lend its name, emoji
        // or image to this one.
        if (hydrated is not null && !string.Equals(hydrated.AgentId, id, StringComparison.Ordinal))
        {
            hydrated = null;
        }

        // Roster names win over the hydrated display name, and the id is the last resort, so the
        // name is never null.
        var name = Normalize(rosterName)
            ?? Normalize(rosterIdentityName)
            ?? Normalize(hydrated?.DisplayName)
            ?? id;
        // Each candidate is filtered by TextAvatar, so an unusable roster emoji falls through to
        // the next source rather than blocking it.
        var text = TextAvatar(rosterEmoji) ?? TextAvatar(rosterAvatar) ?? TextAvatar(hydrated?.Emoji);
        // With a matching hydrated identity, only its AvatarUrl is used, even when that yields
        // null; roster URLs are ignored.
        var image = hydrated is null
            ? ImageUrl(rosterAvatarUrl) ?? ImageUrl(rosterAvatar)
            : ImageUrl(hydrated.AvatarUrl);
        return new WorkspaceAgent(id, name, latestSessionKey, text, image);
    }

    internal static string? TextAvatar(string? value)
    {
        var normalized = Normalize(value);
        // Rejects the plain "A" default and anything longer than eight UTF-16 units, so a long
        // composite emoji sequence can exceed the limit.
        if (normalized is null || normalized == DefaultAssistantAvatar || normalized.Length > MaxTextAvatarLength)
        {
            return null;
        }

        foreach (var ch in normalized)
        {
            // Whitespace, path or URL punctuation and invisible formatting marks show the value is
            // a link, a path or padded text rather than a glyph.
            if (char.IsWhiteSpace(ch) || ch is '.' or '/' or ':' or '\\' || IsInvisibleFormatting(ch))
            {
                return null;
            }
        }

        return normalized;
    }

    internal static string? ImageUrl(string? value)
    {
        var normalized = Normalize(value);
        if (normalized is null)
        {
            return null;
        }

        // Inline image data URIs pass without parsing, and the prefix check ignores case.
        if (normalized.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }
        // Any other value must parse as an absolute URI with the https scheme; http, relative
        // paths and file URIs yield null.
        return Uri.TryCreate(normalized, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
                ? normalized
                : null;
    }

    // FNV-1a over the UTF-16 code units of the agent id.
    internal static uint Seed(string agentId)
    {
        // unchecked lets the multiply wrap modulo 2^32, as FNV-1a needs; an empty id returns the
        // offset basis 2166136261.
        unchecked
        {
            var hash = 2166136261u;
            foreach (var value in agentId)
            {
                hash ^= value;
                hash *= 16777619u;
            }
            return hash;
        }
    }

    internal static AgentAvatarFace Face(string agentId)
    {
        var seed = Seed(agentId);
        // Example: seed 25 gives 25 % 10 = 5, so hue 174; features 2 gives eye 2; mouths 0 gives
        // mouth 0; and (0 / 4) % 2 is 0, so the background is the saturated color.
        var hue = Hues[seed % (uint)Hues.Length];
        var features = seed / (uint)Hues.Length;
        var mouths = features / FeatureVariants;
        var pale = Hsl(hue, 0.65, 0.90);
        // Odd parity makes the background equal to the pale color; even parity gives a more
        // saturated, darker fill of the same hue.
        var background = (mouths / FeatureVariants) % 2u == 1u ? pale : Hsl(hue, 0.58, 0.62);
        return new AgentAvatarFace(
            (int)(features % FeatureVariants),
            (int)(mouths % FeatureVariants),
            background,
            pale,
            Hsl(hue, 0.55, 0.18));
    }

    // Standard HSL conversion, rounded to the nearest 8-bit color channel.
    private static AgentAvatarColor Hsl(double hue, double saturation, double lightness)
    {
        // Example: hue 0, saturation 1, lightness 0.5 gives chroma 1, segment 0, x 0, so (1, 0,
        // 0); m is 0, and the result is (255, 0, 0).
        var chroma = (1 - Math.Abs((2 * lightness) - 1)) * saturation;
        var segment = hue / 60;
        var x = chroma * (1 - Math.Abs((segment % 2) - 1));
        var (red, green, blue) = segment switch
        {
            < 1 => (chroma, x, 0.0),
            < 2 => (x, chroma, 0.0),
            < 3 => (0.0, chroma, x),
            < 4 => (0.0, x, chroma),
            < 5 => (x, 0.0, chroma),
            _ => (chroma, 0.0, x),
        };
        var m = lightness - (chroma / 2);
        return new AgentAvatarColor(Channel(red + m), Channel(green + m), Channel(blue + m));
    }

    private static byte Channel(double value) =>
        (byte)Math.Round(value * 255, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Covers zero-width characters, directional marks, bidi embedding and override controls, the
    /// word-joiner block and the byte order mark.
    /// </summary>
    private static bool IsInvisibleFormatting(char ch) =>
        ch is >= '\u200b' and <= '\u200f' or >= '\u202a' and <= '\u202e' or >= '\u2060' and <= '\u206f' or '\ufeff';

    /// <summary>
    /// Null, empty or whitespace-only input becomes null, so callers can chain fallbacks with ??;
    /// other input is trimmed.
    /// </summary>
    private static string? Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
