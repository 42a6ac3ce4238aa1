namespace EvdeVio.Presentation;

internal enum InboxAgeUnit
{
    Now,
    Minutes,
    Hours,
    Days,
    Date,
}
