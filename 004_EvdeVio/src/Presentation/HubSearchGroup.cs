/*
 * Result groups; the gateway catalogs fill Settings, Agents, Models, Automations and Skills.
 */
namespace EvdeVio.Presentation;

internal enum HubSearchGroup
{
    Messages,
    Chats,
    Settings,
    Agents,
    Models,
    Automations,
    Skills,
}
