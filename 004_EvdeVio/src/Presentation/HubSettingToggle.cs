/*
 * Toggleable settings; NodeMode is zero, the default value.
 */
namespace EvdeVio.Presentation;

internal enum HubSettingToggle
{
    NodeMode,
    Camera,
    Canvas,
    ScreenCapture,
    BrowserControl,
}
