/*
 * Lists the outcomes an automation reveal can report, numbered from zero.
 */
namespace SelvaVia.Shared.Cron;

public enum AutomationRevealOutcome
{
    Revealed,
    NotFound,
    Superseded,
    Failed,
    Unavailable,
    NotOnGateway,
    NotInLocalList,
}
