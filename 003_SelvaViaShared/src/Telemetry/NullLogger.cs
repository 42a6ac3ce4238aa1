/*
 * A logger that drops every message; the private constructor leaves Instance as its one shared
 * object.
 */
namespace SelvaVia.Shared.Telemetry;

public sealed class NullLogger : ISelvaViaLogger
{
    public static NullLogger Instance { get; } = new();

    private NullLogger()
    {
    }

    public void Info(string message)
    {
    }

    public void Warn(string message)
    {
    }
}
