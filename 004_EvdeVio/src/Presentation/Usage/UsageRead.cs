using SelvaVia.Shared.Usage;

namespace EvdeVio.Presentation.Usage;

/// <summary>One read of the usage page: its phase, the last value it holds, and the error and status of a failed read.</summary>
internal sealed record UsageRead<T>(
    UsageLoadPhase Phase,
    T? Value,
    string? Error = null,
    UsageReadStatus? Failure = null) where T : class
{
    public static UsageRead<T> Idle { get; } = new(UsageLoadPhase.Idle, null);

    public bool IsLoading => Phase == UsageLoadPhase.Loading;
}
