/*
 * Lists usage read outcomes; Unavailable and ConnectionReplaced share values with Forbidden and
 * Disconnected.
 */
namespace SelvaVia.Shared.Usage;

public enum UsageReadStatus
{
    Ok,
    Unsupported,
    Forbidden,
    Failed,
    Disconnected,
    NoAnalysisProvider,
    Unavailable = Forbidden,
    ConnectionReplaced = Disconnected
}
