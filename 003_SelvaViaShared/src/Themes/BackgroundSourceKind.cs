/*
 * Names where a background comes from: none, a theme, or custom.
 */
namespace SelvaVia.Shared.Themes;

public enum BackgroundSourceKind
{
    None,
    Theme,
    Custom,
}
