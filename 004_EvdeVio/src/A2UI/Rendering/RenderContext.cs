using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using EvdeVio.A2UI.Protocol;

namespace EvdeVio.A2UI.Rendering;

public sealed record A2UITheme(double? Spacing, double? CornerRadius);

public interface IComponentRenderer
{
    string ComponentName { get; }
    FrameworkElement Render(A2UIComponentDef c, RenderContext ctx);
}

/// <summary>
/// What a renderer sees of its surface: the surface's components by id, its data model for bound
/// values ({"path": "/a/b"}) and the renderers by component name, through which children are built.
/// </summary>
public sealed class RenderContext(
    IReadOnlyDictionary<string, A2UIComponentDef> components,
    JsonObject dataModel,
    A2UITheme theme,
    IEnumerable<IComponentRenderer> renderers)
{
    private readonly Dictionary<string, IComponentRenderer> _renderers = renderers.ToDictionary(r => r.ComponentName, StringComparer.Ordinal);

    public A2UITheme Theme => theme;

    public JsonNode? GetValue(A2UIComponentDef c, string key) => c.Properties[key];

    /// <summary>A literal string, or the string a path binding points at in the data model; anything else is null.</summary>
    public string? ResolveString(JsonNode? value)
    {
        if (value is JsonObject binding && binding["path"] is JsonValue path && path.TryGetValue<string>(out var pointer))
            value = pointer.Split('/', StringSplitOptions.RemoveEmptyEntries).Aggregate((JsonNode?)dataModel, (node, part) => node?[part]);
        return value is JsonValue literal && literal.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>The child ids listed under key, as an array or as {"explicitList": [...]}.</summary>
    public IEnumerable<string> GetExplicitChildren(A2UIComponentDef c, string key)
        => ((c.Properties[key] as JsonObject)?["explicitList"] ?? c.Properties[key]) is JsonArray ids
            ? ids.OfType<JsonValue>().Select(id => id.TryGetValue<string>(out var text) ? text : null).OfType<string>()
            : [];

    public string? GetSingleChild(A2UIComponentDef c, string key)
        => c.Properties[key] is JsonValue id && id.TryGetValue<string>(out var text) ? text : null;

    /// <summary>An unknown id or component name builds nothing.</summary>
    public FrameworkElement? BuildChild(string id)
        => components.TryGetValue(id, out var child) && _renderers.TryGetValue(child.Component, out var renderer)
            ? renderer.Render(child, this)
            : null;
}
