/*
 * Describes a gateway theme: its identity, source, supported color modes, optional plugin id, and
 * branding that falls back to ThemeBranding.Default.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace SelvaVia.Shared.Themes;

public sealed record GatewayThemeDescriptor(
    string Id,
    string Name,
    string? Description,
    GatewayThemeSource Source,
    ImmutableArray<ThemeColorMode> Modes,
    string? PluginId)
{
    /// <summary>Plugin-provided branding; defaults to <see cref="ThemeBranding.Default"/>.</summary>
    public ThemeBranding Branding { get; init; } = ThemeBranding.Default;
}
