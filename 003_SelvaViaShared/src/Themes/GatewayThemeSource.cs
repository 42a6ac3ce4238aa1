/*
 * Names which source a gateway theme came from: built-in, plugin, or user.
 */
namespace SelvaVia.Shared.Themes;

public enum GatewayThemeSource
{
    Builtin,
    Plugin,
    User,
}
