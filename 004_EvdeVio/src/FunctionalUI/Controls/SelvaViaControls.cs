/*
 * Declares the SelvaViaControls static class, which has no members.
 */
namespace EvdeVio.FunctionalUI.Controls;

internal static class SelvaViaControls
{
}
