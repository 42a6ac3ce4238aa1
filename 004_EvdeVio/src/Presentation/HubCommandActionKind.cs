/*
 * What a hub command does; Navigate is the zero default.
 */
namespace EvdeVio.Presentation;

internal enum HubCommandActionKind
{
    Navigate,
    OpenDashboard,
    ToggleSetting,
}
