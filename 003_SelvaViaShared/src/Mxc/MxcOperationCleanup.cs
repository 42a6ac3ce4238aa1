/*
 * Limits how many owned runtime operations may hold undeleted scratch folders at once, capped at
 * 16, all under one lock. Reserve first retries queued deletions, then takes a slot.
 * ReleaseUncreated or CompleteAsync gives the slot back. A failed or unsettled cleanup queues the
 * operation in _pending, keeping its slot until a later Reserve deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SelvaVia.Shared.Telemetry;

namespace SelvaVia.Shared.Mxc;

internal sealed class MxcOperationCleanup(ISelvaViaLogger logger) : IDisposable
{
    private const int MaximumOutstanding = 16;
    private const int ImmediateRetries = 5;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);
    private readonly object _gate = new();
    private readonly List<MxcOwnedOperation> _pending = [];
    private int _outstanding;
    private bool _disposed;

    internal void Reserve()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            RecoverLocked();
            // Every Reserve must be paired with ReleaseUncreated or a CompleteAsync whose deletion
            // succeeds, or the count never falls back.
            if (_outstanding >= MaximumOutstanding) throw NodeSandboxExecutor.Failure(
                "Command cleanup is blocked: owned runtime folders could not be reclaimed. Release open handles and retry. An uncertain process launch requires diagnosis before recovery.",
                NodeToolErrorCategory.NodeBusy);
            _outstanding++;
        }
    }

    internal void ReleaseUncreated()
    {
        lock (_gate) _outstanding--;
    }

    internal async Task CompleteAsync(MxcOwnedOperation operation, bool settled)
    {
        // Stored so RecoverLocked retries only settled operations; unsettled ones stay queued with
        // their slot held until Dispose.
        operation.ProcessSettled = settled;
        if (settled)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    operation.Delete();
                    operation.Dispose();
                    ReleaseUncreated();
                    return;
                }
                catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32 && attempt < ImmediateRetries)
                {
                    if (attempt == 0) logger.Info("[mxc] operation=scratch-cleanup-retry reason=sharing_violation");
                    await Task.Delay(RetryDelay).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    logger.Warn("[mxc] operation=scratch-cleanup-deferred error=" + ex.GetType().Name);
                    break;
                }
            }
        }
        else logger.Warn("[mxc] operation=scratch-cleanup-deferred reason=unsettled_launch");
        // Reached only when deletion did not finish; the slot stays counted.
        lock (_gate)
        {
            // After Dispose the operation is disposed without deletion instead of queued.
            if (_disposed)
            {
                operation.Dispose();
                return;
            }
            _pending.Add(operation);
        }
    }

    private void RecoverLocked()
    {
        // Walking backwards keeps the remaining indices valid after RemoveAt.
        for (var index = _pending.Count - 1; index >= 0; index--)
        {
            var operation = _pending[index];
            if (!operation.ProcessSettled) continue;
            // A deletion that fails again leaves the operation queued for the next Reserve.
            try
            {
                operation.Delete();
                operation.Dispose();
                _pending.RemoveAt(index);
                _outstanding--;
                logger.Info("[mxc] operation=scratch-cleanup-recovered");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Later Reserve calls throw ObjectDisposedException, and queued operations are
            // disposed without deleting their folders.
            _disposed = true;
            foreach (var operation in _pending) operation.Dispose();
            _pending.Clear();
        }
    }
}
