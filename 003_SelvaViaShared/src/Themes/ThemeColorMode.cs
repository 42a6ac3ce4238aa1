/*
 * The two color modes a theme can be applied in: light and dark.
 */
namespace SelvaVia.Shared.Themes;

public enum ThemeColorMode
{
    Light,
    Dark,
}
