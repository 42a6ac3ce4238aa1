/*
 * The actions the Ask SelvaVia chat offers: model accounts, open agent, exit.
 */
namespace EvdeVio.Chat;

public enum AskSelvaViaActionKind
{
    ModelAccounts,
    OpenAgent,
    Exit,
}
