/*
 * Five speech phases as an enum; values follow declaration order, with Idle as zero.
 */
namespace EvdeVio.Chat;

public enum GatewaySpeechPhase
{
    Idle,
    Failed,
    Synthesizing,
    Playing,
    Completed,
}
