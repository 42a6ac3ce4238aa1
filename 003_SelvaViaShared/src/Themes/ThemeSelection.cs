using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelvaVia.Shared.Themes;

/// <summary>Which UI theme to apply.</summary>
public sealed record ThemeSelection
{
    public string Id { get; init; } = "";

    /// <summary>Display name, for picker rows.</summary>
    public string? Name { get; init; }

    /// <c>builtin</c>, <c>custom</c>, <c>studio</c> (gateway), or <c>catalog</c> (remote).
    public string Source { get; init; } = "builtin";

    /// <summary>
    /// The gateway a <c>studio</c> theme was decoded from, e.g. <c>ws://127.0.0.1:18789</c>. Lets
    /// the Settings "Edit" button tell which configured gateway owns the proposal being applied,
    /// out of the several the user can have connected at once.
    /// </summary>
    public string? OriginGatewayId { get; init; }

    /// <summary>Catalog/custom definition payload to decode.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Definition { get; init; }

    /// <summary>
    /// Which mascot persona the theme brought along — a key into the bundled mascot registry
    /// (<c>goose</c>, <c>crab</c>, …). Absent for a theme that arrived with a bespoke mascot of its
    /// own, or none; the UI falls back to storyboard-named then recommended mascots from the same
    /// theme bundle.
    /// </summary>
    public string? Mascot { get; init; }

    /// <summary>The theme's brand icon id, as carried by its bundle.</summary>
    public string? BrandIcon { get; init; }

    /// <summary>Which working indicator the theme brought along. Like <see cref="Mascot"/>, falls
    /// back to storyboard-named then recommended indicators from the theme bundle when absent.</summary>
    public string? WorkingIndicator { get; init; }

    /// <summary>
    /// Hand-written because synthesized equality would compare Definition as a JsonElement struct,
    /// not by its JSON content. Here the definitions are deep-compared, and a null on only one side
    /// makes the selections unequal.
    /// </summary>
    public bool Equals(ThemeSelection? other) =>
        other is not null &&
        Id == other.Id && Name == other.Name && Source == other.Source &&
        OriginGatewayId == other.OriginGatewayId &&
        Mascot == other.Mascot && BrandIcon == other.BrandIcon && WorkingIndicator == other.WorkingIndicator &&
        (Definition is { } mine && other.Definition is { } theirs
            ? JsonElement.DeepEquals(mine, theirs)
            : Definition is null && other.Definition is null);

    /// <summary>
    /// Hashes only a subset of the fields Equals checks, so equal selections always hash alike.
    /// Definition is left out because it is compared by content.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, Source, OriginGatewayId);
}
