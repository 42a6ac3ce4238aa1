/*
 * Setup phases; Failed is zero, so a default-valued phase reads Failed.
 */
namespace EvdeVio.Presentation;

public enum GatewayAiSetupPhase
{
    Failed,
    Waiting,
    Idle,
}
