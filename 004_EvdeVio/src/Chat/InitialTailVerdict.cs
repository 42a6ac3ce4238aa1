/*
 * Four verdicts as an enum; Done is the default zero value.
 */
namespace EvdeVio.Chat;

public enum InitialTailVerdict
{
    Done,
    Exhausted,
    Wait,
    Reissue,
}
