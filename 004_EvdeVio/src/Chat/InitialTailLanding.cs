/*
 * Five landing outcomes as an enum; GiveUp is the zero value.
 */
namespace EvdeVio.Chat;

public enum InitialTailLanding
{
    GiveUp,
    Wait,
    Landed,
    CorrectOffset,
    Retry,
}
