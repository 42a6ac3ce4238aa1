/*
 * Props record handing the shared AutomationsHost to the automations root.
 */
namespace EvdeVio.Automations;

internal sealed record AutomationsRootProps(AutomationsHost Host);
