/*
 * Defines immutable records for command-palette rows, where each row carries a typed action, and a
 * context record bundles the current agent, diagnostics flag, toggle states, session keys and
 * resources.
 */
using System.Collections.Immutable;

namespace EvdeVio.Presentation;

/// <summary>Typed command-palette action; the native host owns every mutation.</summary>
internal sealed record HubCommandAction
    (HubCommandActionKind Kind, string? Value = null, HubSettingToggle? Toggle = null)
{
    /// <summary>
    /// Each factory fills only the field its kind uses; Navigate puts the tag in Value and leaves
    /// Toggle null.
    /// </summary>
    public static HubCommandAction Navigate(string tag) =>
        new(HubCommandActionKind.Navigate, Value: tag);

    public static HubCommandAction OpenDashboard(string? path = null) =>
        new(HubCommandActionKind.OpenDashboard, Value: path);

    public static HubCommandAction ToggleSetting(HubSettingToggle toggle) =>
        new(HubCommandActionKind.ToggleSetting, Toggle: toggle);
}

/// <summary>One command-palette row.</summary>
internal sealed record HubCommand
    (string Icon, string Title, string Subtitle, HubCommandAction Action)
{
    /// <summary>
    /// Returning Title makes any string rendering of a row show just its title.
    /// </summary>
    public override string ToString() => Title;
}

internal sealed record HubCommandToggleState
(
    bool NodeMode,
    bool Camera,
    bool Canvas,
    bool ScreenCapture,
    bool BrowserControl
);

internal sealed record HubCommandContext
(
    string CurrentAgentId,
    bool DiagnosticsVisible,
    HubCommandToggleState Toggles,
    ImmutableArray<string> SessionKeys,
    ImmutableDictionary<string, string> Resources
);
