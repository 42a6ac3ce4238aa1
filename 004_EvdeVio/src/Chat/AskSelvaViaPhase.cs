/*
 * The states the Ask SelvaVia conversation moves through, from idle to unavailable.
 */
namespace EvdeVio.Chat;

public enum AskSelvaViaPhase
{
    Idle,
    Thinking,
    Starting,
    Ready,
    Failed,
    Offline,
    Unavailable,
    Blocked,
    Initializing,
    Loading,
    Disconnected,
    NotAvailable,
}
