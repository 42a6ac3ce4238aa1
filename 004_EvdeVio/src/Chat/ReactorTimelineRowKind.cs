/*
 * Six timeline row kinds as an enum; Entry is the zero value.
 */
namespace EvdeVio.Chat;

internal enum ReactorTimelineRowKind
{
    Entry,
    Activity,
    Thinking,
    LoadEarlier,
    Loading,
    HistoryUnavailable,
}
