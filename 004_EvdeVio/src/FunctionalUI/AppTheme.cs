/*
 * Declares the AppTheme static class, which has no members.
 */
namespace EvdeVio.FunctionalUI;

internal static class AppTheme
{
}
