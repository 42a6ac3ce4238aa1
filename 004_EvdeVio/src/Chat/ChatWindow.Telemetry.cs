using System.Collections.Generic;
using System.Diagnostics;
using SelvaVia.Shared.Telemetry;

namespace EvdeVio.Chat;

// Pure telemetry helpers. Kept free of window/dispatcher state so they can be
// exercised directly by unit tests against the in-memory exporter.
internal sealed class ChatTelemetryOperation
{
    private int _finished;
    public ChatTelemetryOperation(
        Activity? activity,
        long startTimestamp,
        IReadOnlyList<SelvaViaTelemetryTag>? tags = null)
    {
        Activity = activity;
        StartTimestamp = startTimestamp;
        Tags = tags ?? [];
    }
    public Activity? Activity { get; }
    public long StartTimestamp { get; }
    public IReadOnlyList<SelvaViaTelemetryTag> Tags { get; }
    /// <summary>
    /// Only the first call, from any thread, returns true. Callers can therefore end and record the
    /// operation once, and every later call returns false.
    /// </summary>
    public bool TryFinish() => System.Threading.Interlocked.Exchange(ref _finished, 1) == 0;
}
