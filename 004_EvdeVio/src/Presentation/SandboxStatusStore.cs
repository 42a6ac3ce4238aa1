using System;
using System.Threading;
using SelvaVia.Shared.Mxc;

namespace EvdeVio.Presentation;

/// <summary>
/// Immutable sandbox-status snapshot with its monotone version.
/// </summary>
/// <param name="Version">Monotone version, assigned once under the store lock.</param>
/// <param name="Status">The sandbox status at that version.</param>
internal sealed record SandboxStatusSnapshot(long Version, SandboxStatus Status);

/// <summary>
/// Publish-on-change sandbox-status store: publishes only when the status changes, and
/// stamps a monotone version under the publish lock. The compare, version assignment and
/// swap all run under one lock, so concurrent publishers never publish an out-of-order
/// snapshot. The change event fires on the publishing thread after the lock is released.
/// </summary>
internal sealed class SandboxStatusStore
{
    private readonly object _gate = new();
    /// <summary>
    /// Publish never derives Checking, so the first publish always changes the status and fires
    /// with version 1.
    /// </summary>
    private SandboxStatusSnapshot _current = new(0, SandboxStatus.Checking);

    /// <summary>The current immutable snapshot (atomic volatile read; never torn).</summary>
    public SandboxStatusSnapshot Current => Volatile.Read(ref _current);

    /// <summary>
    /// Fires on effective publishes (genuine status change only), on the publishing thread
    /// (the publish lock is released before firing). Unchanged statuses fire nothing.
    /// </summary>
    public event EventHandler<SandboxStatusSnapshot>? Changed;

    /// <summary>
    /// Publishes the status derived from a backend availability snapshot:
    /// <c>IsWindowsUnsupported</c> -> <see cref="SandboxStatus.Unsupported"/>,
    /// <c>CanRunSystemRunSandbox</c> -> <see cref="SandboxStatus.Enabled"/>,
    /// otherwise <see cref="SandboxStatus.Unavailable"/>. No-op when the derived status
    /// equals the current one; otherwise the new snapshot's version is the current
    /// version + 1 (stamped under the publish lock).
    /// </summary>
    public void Publish(MxcAvailability availability)
    {
        ArgumentNullException.ThrowIfNull(availability);

        // Unsupported takes precedence even when CanRunSystemRunSandbox is also true.
        SandboxStatus status = availability.IsWindowsUnsupported
            ? SandboxStatus.Unsupported
            : availability.CanRunSystemRunSandbox
                ? SandboxStatus.Enabled
                : SandboxStatus.Unavailable;

        SandboxStatusSnapshot? effective = null;
        lock (_gate)
        {
            // Compared under the lock so two threads publishing the same new status produce one
            // snapshot and one event.
            if (_current.Status == status)
            {
                return;
            }
            effective = new SandboxStatusSnapshot(_current.Version + 1, status);
            // Pairs with the volatile read in Current so lock-free readers see a fully built
            // snapshot.
            Volatile.Write(ref _current, effective);
        }

        // Raised after the lock, so events from concurrent publishers can arrive out of version
        // order; handlers should compare Version.
        Changed?.Invoke(this, effective);
    }
}
