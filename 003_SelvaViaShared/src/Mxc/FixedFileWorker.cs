/*
 * Defines a disposable, exclusively held worker lease with image and payload paths. It also
 * defines a workload record that carries a protocol delegate, timeout, streaming flag and internal
 * invocation and upload-reservation hooks.
 */
using SelvaVia.Shared.FileTransfer;

namespace SelvaVia.Shared.Mxc;


/// <summary>
/// One exclusive worker lease.
/// </summary>
public abstract class FixedFileWorkerLease : IDisposable
{
    public abstract string ImagePath { get; }
    public abstract string PayloadDirectory { get; }
    public abstract void Dispose();
}

public sealed record FixedFileWorkload<T>(
    Func<NodeSandboxProcessIo, CancellationToken, Task<T>> Protocol,
    int TimeoutMs,
    bool Streaming = false,
    Action? ProcessSettled = null)
{
    internal FixedFileInvocation Invocation { get; init; } = null!;
    internal Func<string, UploadRootIdentity>? ReserveUpload { get; init; }
    internal Action? UploadReservationSettled { get; init; }
}
