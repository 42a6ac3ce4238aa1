using System.Text.Json.Serialization;

namespace SelvaVia.Shared;

/// <summary>
/// One enumerable choice of a command argument as the Gateway describes it
/// in <c>commands.list</c> (<c>args[].choices[]</c>).
/// </summary>
public sealed class GatewayCommandArgChoice
{
    /// <summary>The value submitted when this choice is selected. Non-null.</summary>
    public string Value { get; set; } = "";

    /// <summary>Human-readable label.</summary>
    public string Label { get; set; } = "";
}

/// <summary>
/// One argument of a Gateway chat command, mirroring the schema
/// <c>commands.list</c> returns.
///
/// Only <see cref="Name"/> is guaranteed. Every other field is optional on
/// the wire: an argument can carry enumerable <see cref="Choices"/>
/// or be resolved dynamically by the Gateway at runtime (no static
/// choices, <see cref="IsDynamic"/>).
/// </summary>
public sealed class GatewayCommandArg
{
    /// <summary>Argument name. Non-null. The only field that is always present on the wire.</summary>
    public string Name { get; set; } = "";

    /// <summary>Human-readable description, or null when the Gateway did not supply one.</summary>
    public string? Description { get; set; }

    /// <summary>
    /// The argument's wire <c>type</c>, for example:
    /// <list type="bullet">
    /// <item><c>string</c></item>
    /// <item><c>number</c></item>
    /// <item><c>boolean</c></item>
    /// </list>
    /// Null when the Gateway did not supply one.
    /// </summary>
    public string? Type { get; set; }

    /// <summary>True when the argument must be supplied.</summary>
    public bool Required { get; set; }

    /// <summary>
    /// True when the Gateway resolves possible values at runtime rather than
    /// enumerating them here (the wire <c>dynamic</c> field).
    /// </summary>
    public bool IsDynamic { get; set; }

    /// <summary>
    /// The argument's enumerable choices (possibly empty, never null).
    /// </summary>
    public IReadOnlyList<GatewayCommandArgChoice> Choices { get; set; } = Array.Empty<GatewayCommandArgChoice>();
}

/// <summary>
/// One chat command the Gateway itself advertises in <c>commands.list</c>.
/// This is the Gateway's own description of every slash command rather than
/// a client-side hardcoded list.
///
/// Only <see cref="Name"/> is guaranteed non-null. Every other field is
/// optional on the wire, so a field a given Gateway version does not send
/// decodes here as <c>null</c>.
/// </summary>
public sealed class GatewayCommand
{
    /// <summary>Canonical command name as sent to the Gateway (e.g. <c>/help</c>). Non-null.</summary>
    public string Name { get; set; } = "";

    /// <summary>Alternate spellings the Gateway resolves to this command. Empty when none.</summary>
    public IReadOnlyList<string> TextAliases { get; set; } = Array.Empty<string>();

    /// <summary>Display name on native-command surfaces (e.g. Telegram), or null.</summary>
    public string? NativeName { get; set; }

    /// <summary>Human-readable description, or null when the Gateway did not supply one.</summary>
    public string? Description { get; set; }

    /// <summary>Command category grouping, or null.</summary>
    public string? Category { get; set; }

    /// <summary>
    /// <c>text</c>, <c>native</c>, or <c>both</c>, or null when the Gateway
    /// did not supply one.
    /// </summary>
    public string? Scope { get; set; }

    /// <summary>Where the command is defined (e.g. <c>native</c>, <c>skill</c>), or null.</summary>
    public string? Source { get; set; }

    /// <summary>
    /// The command's arguments (possibly empty, never null).
    /// </summary>
    public IReadOnlyList<GatewayCommandArg> Args { get; set; } = Array.Empty<GatewayCommandArg>();

    /// <summary>
    /// Whether the command takes free-text argument input (wire
    /// <c>acceptsArgs</c>).
    /// </summary>
    public bool AcceptsArgs { get; set; }
}

/// <summary>
/// The decoded <c>commands.list</c> result: every chat command the Gateway
/// reports, plus the Gateway's own category/scope/source vocabulary, which
/// may include values this client build has never seen.
/// </summary>
public sealed class CommandCatalog
{
    /// <summary>The commands the Gateway reported, in its order (possibly empty, never null).</summary>
    public IReadOnlyList<GatewayCommand> Commands { get; set; } = Array.Empty<GatewayCommand>();

    /// <summary>Full category vocabulary the Gateway reported, in its order (possibly empty, never null).</summary>
    public IReadOnlyList<string> Categories { get; set; } = Array.Empty<string>();

    /// <summary>Full scope vocabulary the Gateway reported, in its order.</summary>
    public IReadOnlyList<string> Scopes { get; set; } = Array.Empty<string>();

    /// <summary>Full source vocabulary the Gateway reported, in its order (possibly empty, never null).</summary>
    public IReadOnlyList<string> Sources { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Number of commands in <see cref="Commands"/>.
    /// </summary>
    public int Count => Commands.Count;

    /// <summary>
    /// Whether this catalog reflects a supported <c>commands.list</c> reply.
    /// Defaults to true.
    /// </summary>
    public bool IsSupported { get; set; } = true;
}

/// <summary>
/// Filters for the Gateway command catalog. Every field is optional; an
/// absent field means "no filter".
/// </summary>
public sealed class CommandCatalogQuery
{
    /// <summary>
    /// Category and Source are compared to the command's field ignoring case but untrimmed, so "
    /// tools" does not match "tools". A command whose field is null never matches a non-blank
    /// filter.
    /// </summary>
    public string? Category { get; set; }
    public string? Source { get; set; }
    /// <summary>
    /// A "both" filter matches every command, and a command with scope "both" matches every filter.
    /// For example, "native" matches commands scoped "native" or "both" but not null.
    /// </summary>
    public string? Scope { get; set; }
    /// <summary>
    /// A case-insensitive substring searched in Name, NativeName, Description and TextAliases after
    /// trimming; args, category and source are not searched.
    /// </summary>
    public string? Search { get; set; }
    /// <summary>
    /// Null means no filter; false keeps only commands whose AcceptsArgs is false.
    /// </summary>
    public bool? AcceptsArgs { get; set; }

    /// <summary>True when any filter field is specified.</summary>
    public bool HasFilter =>
        !string.IsNullOrWhiteSpace(Category)
        || !string.IsNullOrWhiteSpace(Source)
        || !string.IsNullOrWhiteSpace(Scope)
        || !string.IsNullOrWhiteSpace(Search)
        || AcceptsArgs.HasValue;

    /// <summary>
    /// Applies the filters offline to one command. Useful for consumers
    /// rendering a cached <see cref="CommandCatalog"/> without a round-trip.
    /// </summary>
    public bool Matches(GatewayCommand? command)
    {
        // A null command never matches, even when no filter is set.
        if (command is null) return false;
        if (!string.IsNullOrWhiteSpace(Category)
            && !string.Equals(command.Category, Category, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(Source)
            && !string.Equals(command.Source, Source, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only the filter is trimmed; the command's Scope is compared as stored.
        if (!string.IsNullOrWhiteSpace(Scope))
        {
            var normalizedScope = Scope.Trim();
            if (!string.Equals(normalizedScope, "both", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(command.Scope, "both", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(command.Scope, normalizedScope, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        if (AcceptsArgs.HasValue && command.AcceptsArgs != AcceptsArgs.Value)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(Search))
        {
            var needle = Search.Trim();
            var nameMatch = command.Name.Contains(needle, StringComparison.OrdinalIgnoreCase);
            var nativeMatch = command.NativeName?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;
            var descriptionMatch = command.Description?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;
            var aliasMatch = command.TextAliases.Any(alias => alias.Contains(needle, StringComparison.OrdinalIgnoreCase));
            if (!nameMatch && !nativeMatch && !descriptionMatch && !aliasMatch)
            {
                return false;
            }
        }

        return true;
    }
}
