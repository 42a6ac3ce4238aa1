using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using EvdeVio.A2UI.Protocol;

namespace EvdeVio.A2UI.Rendering;

/// <summary>
/// Shared helper for setting AutomationProperties.Name and HelpText on A2UI-rendered elements.
/// </summary>
internal static class AutomationHelpers
{
    /// <summary>
    /// Reads and applies AutomationProperties.Name and HelpText from the given component def.
    /// Reads from ctx to support dynamic bindings (path/call objects).
    /// </summary>
    public static void Apply(FrameworkElement element, A2UIComponentDef c, RenderContext ctx,
        string labelKey = "label", string descriptionKey = "description")
    {
        // An empty or unresolved label leaves any existing Name untouched instead of clearing it.
        var name = ctx.ResolveString(ctx.GetValue(c, labelKey));
        if (!string.IsNullOrEmpty(name))
            AutomationProperties.SetName(element, name);

        // The description is resolved the same way and becomes HelpText, not Name.
        var desc = ctx.ResolveString(ctx.GetValue(c, descriptionKey));
        if (!string.IsNullOrEmpty(desc))
            AutomationProperties.SetHelpText(element, desc);
    }

    /// <summary>
    /// Sets only AutomationProperties.Name.
    /// </summary>
    public static void SetName(FrameworkElement element, string name)
    {
        // An empty string is skipped, so a Name set earlier is never blanked.
        if (!string.IsNullOrEmpty(name))
            AutomationProperties.SetName(element, name);
    }
}
