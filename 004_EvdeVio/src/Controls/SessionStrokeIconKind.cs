/*
 * Kinds of stroke icon a session can show, including none.
 */
namespace EvdeVio.Controls;

public enum SessionStrokeIconKind
{
    None,
    Hand,
    AlertTriangle,
    Pin,
    Archive,
    Braces,
    Book,
    Monitor,
    Bot,
    Kanban,
    Coins,
}
