/*
 * Runs a workload inside an MXC sandbox process under a process-wide cap of eight owned
 * operations, a per-call deadline and tracking that lets shutdown await unfinished work. RunAsync
 * validates the scratch root, captures the permission policy and checks it against the fingerprint
 * the workload expects, then takes a capacity slot and a cleanup reservation. It then starts
 * ExecuteOwnedAsync on the thread pool. On a deadline the caller gets the workload's deadline
 * result while the owned task is told to stop and keeps running through its cleanup. Workload<T>
 * supplies the per-operation hooks, and FileWorkload adapts a FixedFileWorkload by resolving and
 * checking a file worker image and running its protocol over the process I/O.
 */
using System.Diagnostics;
using Microsoft.Mxc.Sdk.V1;
using SelvaVia.Shared.Telemetry;

namespace SelvaVia.Shared.Mxc;

/// <summary>Runs one model command through MXC's base isolation tier.</summary>
public sealed partial class NodeSandboxExecutor : IDisposable
{
    /// <summary>
    /// Static, so the limit of eight is shared by every executor in the process. RunAsync uses
    /// Wait(0), which never queues and fails at once when all slots are held.
    /// </summary>
    private static readonly SemaphoreSlim OwnedOperations = new(8, 8);
    private readonly NodeSandboxPolicyStore _policies;
    private readonly Func<string> _settingsDirectory;
    private readonly Func<ContainerRequest, Task<IMxcProcess>> _spawn;
    private readonly Func<ContainerRequest, ProbeOutput> _probe;
    private readonly Func<MxcAvailability> _availability;
    private readonly Func<MxcRequestContext> _context;
    private readonly IFixedFileWorkerResolver? _fileWorker;
    private readonly string _scratchRoot;
    private readonly ISelvaViaLogger _logger;
    private readonly MxcOperationCleanup _cleanup;
    /// <summary>
    /// Guards _ownedTasks, which is added to and removed from on different threads.
    /// </summary>
    private readonly object _ownedTasksGate = new();
    /// <summary>
    /// Holds the completion task of each operation still running or cleaning up, including
    /// operations whose caller has already received a deadline result.
    /// </summary>
    private readonly HashSet<Task> _ownedTasks = [];

    /// <summary>
    /// Process.Start can return null without throwing, and that case becomes an IOException.
    /// </summary>
    internal Func<System.Diagnostics.ProcessStartInfo, MxcProcessLifetime.OwnedProcess> StartHost { get; init; } = startInfo =>
        new MxcProcessLifetime.HostProcess(Process.Start(startInfo) ??
            throw new IOException("The approved process could not be started."));
    internal Func<string, MxcFolderAdmission.Metadata?> ReadPhysicalMetadata { get; set; } =
        MxcFolderAdmission.ReadMetadata;
    /// <summary>
    /// Drives the deadline timer in RunAsync, so a replacement clock can fire the timeout without
    /// wall time passing.
    /// </summary>
    internal TimeProvider DeadlineTimeProvider { get; init; } = TimeProvider.System;

    /// <summary>Initializes a new instance of the <see cref="NodeSandboxExecutor"/> class.</summary>
    public NodeSandboxExecutor(
        NodeSandboxPolicyStore policies,
        Func<string> settingsDirectoryProvider,
        Func<MxcAvailability>? availabilityProvider = null,
        ISelvaViaLogger? logger = null,
        Func<ContainerRequest, Task<IMxcProcess>>? spawn = null,
        Func<ContainerRequest, ProbeOutput>? probe = null,
        string? scratchRoot = null,
        Func<MxcRequestContext>? contextProvider = null,
        IFixedFileWorkerResolver? fileWorker = null)
    {
        _policies = policies;
        _settingsDirectory = settingsDirectoryProvider;
        _availability = availabilityProvider ?? (() => MxcAvailability.Probe(logger));
        // The settings directory provider is called each time a context is captured, so a later
        // change of directory is seen.
        _context = contextProvider ?? (() => MxcRequestContext.Capture(_settingsDirectory()));
        // The spawn itself is given CancellationToken.None, so it cannot be cancelled once begun.
        _spawn = spawn ?? (async request => await MxcContainer.SpawnAsync(
            request, new SpawnOptions { Telemetry = new TelemetryConfig { Enabled = false } },
            CancellationToken.None).ConfigureAwait(false));
        _probe = probe ?? MxcContainer.Probe;
        // The override is only validated when RunAsync runs, so a bad value surfaces as a
        // SandboxDenied failure on each call rather than here.
        _scratchRoot = scratchRoot ?? GetDefaultScratchRoot(
            Environment.GetEnvironmentVariable("SELVAVIA_TRAY_LOCALAPPDATA_DIR"),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        _logger = logger ?? NullLogger.Instance;
        _cleanup = new MxcOperationCleanup(_logger);
        _fileWorker = fileWorker;
    }

    /// <summary>
    /// A blank override falls back to LocalApplicationData. For example, the result is
    /// &lt;localAppData&gt;\SelvaViaMxc\Runs.
    /// </summary>
    internal static string GetDefaultScratchRoot(string? overrideRoot, string localAppData)
        => Path.Combine(string.IsNullOrWhiteSpace(overrideRoot) ? localAppData : overrideRoot, "SelvaViaMxc", "Runs");

    /// <summary>Returns the payload root paired with a scratch root without creating directories.</summary>
    internal static string GetPayloadCacheRoot(string scratchRoot)
        => Path.Combine(Path.GetDirectoryName(scratchRoot)!, "FileWorkerCache");

    /// <summary>Fingerprints the persisted permission policy.</summary>
    public string CapturePolicy() => _policies.Capture().Fingerprint;

    /// <summary>Releases process resources but leaves admitted operations untouched.</summary>
    public void Dispose() => _cleanup.Dispose();

    /// <summary>Waits until owned operation tasks and their final cleanup finish.</summary>
    public Task WaitForOwnedOperationsAsync(CancellationToken cancellationToken = default)
    {
        // The snapshot is taken under the lock so WhenAll gets a fixed array. Operations started
        // afterwards are not awaited, an empty set completes at once, and cancellation only stops
        // the waiting, not the operations.
        Task[] tasks;
        lock (_ownedTasksGate)
            tasks = [.. _ownedTasks];
        return Task.WhenAll(tasks).WaitAsync(cancellationToken);
    }

    private TaskCompletionSource TrackOwnedOperation()
    {
        // Asynchronous continuations keep waiters from resuming inline on the thread that
        // completes the operation.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_ownedTasksGate)
            _ownedTasks.Add(completion.Task);
        return completion;
    }

    private void CompleteOwnedOperation(TaskCompletionSource completion)
    {
        // The task is removed before it is completed, so a waiter that resumes does not find the
        // finished task still in the set.
        lock (_ownedTasksGate)
            _ownedTasks.Remove(completion.Task);
        completion.TrySetResult();
    }

    /// <summary>Runs one exact fixed file invocation through an exact worker lease.</summary>
    public Task<T> RunFileAsync<T>(FixedFileWorkload<T> workload, CancellationToken ct = default)
        => RunAsync(new FileWorkload<T>(workload, _fileWorker), ct);

    /// <summary>
    /// Returns the owned task's result, or the workload's deadline result if the deadline fires
    /// first and the caller has not cancelled.
    /// </summary>
    internal async Task<T> RunAsync<T>(Workload<T> workload, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            // IsPathFullyQualified rejects relative and drive-relative roots, and GetFullPath
            // throws on invalid or overlong paths. Both lead to the same SandboxDenied failure.
            if (!Path.IsPathFullyQualified(_scratchRoot)) throw new ArgumentException();
            _ = Path.GetFullPath(_scratchRoot);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw Failure("The MXC scratch directory must use a valid absolute path. Remove or correct SELVAVIA_TRAY_LOCALAPPDATA_DIR and restart SelvaVia.",
                NodeToolErrorCategory.SandboxDenied, NodeToolExecutionMode.Sandbox);
        }
        var policy = _policies.Capture();
        // A null expected fingerprint skips the check. Any difference means the policy changed
        // after approval.
        if (workload.ExpectedPolicy is not null && workload.ExpectedPolicy != policy.Fingerprint)
            throw Failure("Permissions changed while the command was awaiting approval. Retry for a fresh approval.",
                NodeToolErrorCategory.ExecPolicyDenied, NodeToolExecutionMode.Sandbox);
        // Runs before a slot is taken, so a rejected workload, such as an oversized upload, uses
        // no capacity.
        workload.Initialize(policy);
        if (!OwnedOperations.Wait(0))
            throw Failure("Command execution is busy: eight commands running or finishing cleanup. " +
                "Wait for capacity, then retry.",
                NodeToolErrorCategory.NodeBusy, null);
        // If the reservation fails, the slot just taken is returned before rethrowing.
        try { _cleanup.Reserve(); } catch { OwnedOperations.Release(); throw; }

        var stop = new CancellationTokenSource();
        // For example, a request of 5000 with a setting of 30000 gives 5000 through
        // EffectiveTimeout.
        var timeoutMs = workload.ExecutionTimeout(policy.Settings.SandboxTimeoutMs);
        var mode = (int)NodeToolExecutionMode.Sandbox;
        using var deadlineTimer = new CancellationTokenSource(
            TimeSpan.FromMilliseconds(timeoutMs), DeadlineTimeProvider);
        // Linked, so both caller cancellation and the timer end the wait below.
        var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, deadlineTimer.Token);
        CancellationToken admissionStop = deadline.Token;
        TaskCompletionSource? completion;
        Task<T> owned;
        try
        {
            completion = TrackOwnedOperation();
            // ExecuteOwnedAsync reports each execution mode it selects through this callback. The
            // Volatile write pairs with the read in the deadline path, so a timeout is reported
            // under the latest mode.
            try { owned = Task.Run(() => ExecuteOwnedAsync(
                workload, policy, stop.Token,
                selected => Volatile.Write(ref mode, (int)selected), admissionStop)); }
            catch
            {
                // Undoes, in turn, everything taken above if Task.Run itself throws.
                stop.Dispose();
                _cleanup.ReleaseUncreated();
                OwnedOperations.Release();
                CompleteOwnedOperation(completion);
                throw;
            }
            // Runs whenever the owned task ends, even long after the caller has stopped waiting.
            // It disposes stop there rather than in the finally below, because the owned task may
            // still be using its token.
            _ = owned.ContinueWith(_ => { stop.Dispose(); CompleteOwnedOperation(completion); },
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            // WaitAsync abandons only the wait. The owned task keeps running.
            try { return await owned.WaitAsync(deadline.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
                var timeoutMode = (NodeToolExecutionMode)Volatile.Read(ref mode);
                try { workload.CaptureDeadline(timeoutMode); }
                finally
                {
                    // The deadline result is returned only when the caller has not cancelled.
                    try { stop.Cancel(); } catch (ObjectDisposedException) { }
                    // Observes the abandoned task so its outcome is logged instead of going
                    // unobserved.
                    _ = ObserveCleanupAsync(owned);
                }
                // Caller cancellation wins over the deadline result, even when the timer fired as
                // well.
                ct.ThrowIfCancellationRequested();
                return workload.DeadlineResult(timeoutMode);
            }
        }
        finally
        {
            // Only the deadline sources are disposed here, and stop is left to the continuation.
            deadline.Dispose();
            deadlineTimer.Dispose();
        }
    }

    private void ProbeContainedRequest(ContainerRequest request)
    {
        var probe = _probe(request);
        // The probe must report no error, the BaseContainer tier, NeedsDaclAugmentation exactly
        // false and deny-path support exactly true. A null in either flag also fails.
        if (probe.Error is not null || probe.Tier != IsolationTier.BaseContainer ||
            probe.NeedsDaclAugmentation != false || probe.Probes.BaseContainerSupportsDenyPaths is not true)
            throw Failure("This complete permission policy requires unsupported containment. MXC BaseContainer with native protected-folder denies and no host ACL mutation is required. Update Windows or select a supported policy.",
                NodeToolErrorCategory.SandboxDenied, NodeToolExecutionMode.Sandbox);
    }

    private async Task ObserveCleanupAsync(Task owned)
    {
        // The owned task is awaited only to log how cleanup ended, and nothing is rethrown.
        try { await owned.ConfigureAwait(false); }
        catch (OperationCanceledException) { _logger.Info("[mxc] operation=cancel-cleanup-complete"); }
        catch (Exception ex) { _logger.Warn("[mxc] operation=cancel-cleanup-failed error=" + ex.GetType().Name); }
    }

    /// <summary>
    /// A non-positive value means unset. For example, (0, 20000) gives 20000, (-1, 0) gives 30000
    /// and (5000, 30000) gives the smaller, 5000.
    /// </summary>
    private static int EffectiveTimeout(int request, int setting)
        => request <= 0 || setting <= 0
            ? request > 0 ? request : setting > 0 ? setting : 30_000
            : Math.Min(request, setting);

    internal static NodeSandboxExecutionException Failure(
        string reason, NodeToolErrorCategory category,
        NodeToolExecutionMode? mode) => new(reason, category, mode);

    internal abstract class Workload<T>
    {
        internal abstract int TimeoutMs { get; }
        internal abstract CommandRequest Command(FixedFileWorkerLease image);
        internal abstract NodeSandboxIoOperation<T> StartIo(NodeSandboxProcessIo io, CancellationToken stop);
        internal virtual int ExecutionTimeout(int setting) => EffectiveTimeout(TimeoutMs, setting);
        internal virtual void ProcessSettled() { }
        internal virtual string? ExpectedPolicy => null;
        internal virtual FixedFileInvocation? FileInvocation => null;
        /// <summary>
        /// By default upload admission is refused with a non-retryable error, so only workloads
        /// that override this can reserve an upload root.
        /// </summary>
        internal virtual SelvaVia.Shared.FileTransfer.UploadRootIdentity ReserveUploadRoot(string root)
            => throw new SelvaVia.Shared.FileTransfer.FileCommandException(
                "UPLOAD_CLEANUP_BLOCKED", "No upload inventory admission is configured.", false);
        internal virtual void UploadReservationSettled() { }
        internal virtual void Initialize(NodeSandboxPolicy policy) { }
        internal virtual FixedFileWorkerLease? ResolveImage(
            string payloadCacheRoot, CancellationToken stop) => null;
        internal virtual ValueTask RevalidateAsync(
            CancellationToken stop, NodeToolExecutionMode mode) => ValueTask.CompletedTask;
        internal virtual void CaptureDeadline(NodeToolExecutionMode mode) { }
        /// <summary>
        /// By default a deadline is reported as a Timeout failure under the mode that was active.
        /// </summary>
        internal virtual T DeadlineResult(NodeToolExecutionMode mode)
            => throw Failure("The operation timed out.", NodeToolErrorCategory.Timeout, mode);
    }

    private sealed class ExecutionLeases(IDisposable? image, IDisposable? uploads) : IDisposable
    {
        public void Dispose()
        {
            // Upload leases are released first, and the image lease is still released if that
            // throws.
            try { uploads?.Dispose(); }
            finally { image?.Dispose(); }
        }
    }

    private sealed class FileWorkload<T>(FixedFileWorkload<T> workload, IFixedFileWorkerResolver? resolver)
        : Workload<T>
    {
        internal override int TimeoutMs => workload.TimeoutMs;
        internal override FixedFileInvocation FileInvocation => workload.Invocation;
        internal override void Initialize(NodeSandboxPolicy policy)
        {
            var invocation = workload.Invocation;
            // Only uploads are checked, and other operations pass without a budget check.
            if (invocation?.Operation != SelvaVia.Shared.FileTransfer.FileOperation.Upload) return;
            var limit = policy.Settings.SandboxMaxTransferBytes;
            // The committed limit must lie between 1 and FileLimits.MaximumTransferBytes, or the
            // sandbox is treated as unavailable.
            if (limit is < 1 or > SelvaVia.Shared.FileTransfer.FileLimits.MaximumTransferBytes)
                throw new SelvaVia.Shared.FileTransfer.FileCommandException(
                    "SANDBOX_UNAVAILABLE", "The committed Sandbox transfer budget is invalid.", false);
            // The upload must fit both the policy limit and FileLimits.UnaryBytes. Negative sizes
            // are rejected too.
            if (invocation.UploadBytes < 0 || invocation.UploadBytes > limit ||
                invocation.UploadBytes > SelvaVia.Shared.FileTransfer.FileLimits.UnaryBytes)
                throw new SelvaVia.Shared.FileTransfer.FileCommandException(
                    "FILE_TOO_LARGE", "The upload exceeds the committed transfer budget.", false);
        }
        internal override SelvaVia.Shared.FileTransfer.UploadRootIdentity ReserveUploadRoot(string root)
            => workload.ReserveUpload is { } reserve ? reserve(root) : base.ReserveUploadRoot(root);
        internal override void UploadReservationSettled()
            => workload.UploadReservationSettled?.Invoke();
        /// <summary>
        /// Streaming ignores the policy setting and clamps the request. For example, 0 becomes 1
        /// and 900000 becomes 600000.
        /// </summary>
        internal override int ExecutionTimeout(int setting)
            => workload.Streaming
                ? Math.Clamp(workload.TimeoutMs, 1, 600_000)
                : base.ExecutionTimeout(setting);

        internal override void ProcessSettled() => workload.ProcessSettled?.Invoke();

        internal override FixedFileWorkerLease ResolveImage(string payloadCacheRoot, CancellationToken stop)
        {
            // Fails both when no resolver is configured and when it returns null.
            var resolved = resolver?.Resolve(payloadCacheRoot, stop) ?? throw new NotSupportedException("The fixed file worker is not installed.");
            try
            {
                // The image must be named SelvaVia.FileWorker.exe and sit directly in the leased
                // payload directory.
                var path = MxcRequestBuilder.ValidateExecutable(resolved.ImagePath);
                if (!Path.GetFileName(path).Equals(
                        "SelvaVia.FileWorker.exe", StringComparison.OrdinalIgnoreCase) ||
                    !MxcFolderPermissions.SamePath(
                        Path.GetDirectoryName(path)!, resolved.PayloadDirectory))
                    throw new NotSupportedException("The fixed file worker payload identity is invalid.");
                MxcFolderAdmission.Validate(
                    resolved.PayloadDirectory, MxcFolderAdmission.ReadMetadata);
                MxcFolderAdmission.Validate(path, MxcFolderAdmission.ReadMetadata);
                // The metadata is read again so that the payload is confirmed as a directory and
                // the worker as a non-directory.
                if (MxcFolderAdmission.ReadMetadata(resolved.PayloadDirectory) is not
                        { Attributes: var attributes } ||
                    (attributes & FileAttributes.Directory) == 0 ||
                    MxcFolderAdmission.ReadMetadata(path) is not
                        { Attributes: var workerAttributes } ||
                    (workerAttributes & FileAttributes.Directory) != 0)
                    throw new NotSupportedException("The fixed file worker payload is unavailable.");
                return resolved;
            }
            catch { resolved.Dispose(); throw; }
        }

        /// <summary>
        /// The worker always runs in stdio mode with the workload's own timeout, not the effective
        /// one.
        /// </summary>
        internal override CommandRequest Command(FixedFileWorkerLease image)
            => new() { Argv = [image.ImagePath, "--stdio"], TimeoutMs = workload.TimeoutMs };

        internal override NodeSandboxIoOperation<T> StartIo(NodeSandboxProcessIo io, CancellationToken stop)
        {
            // Started with CancellationToken.None so the protocol always runs and observes stop
            // itself.
            var protocol = Task.Run(() => workload.Protocol(io, stop), CancellationToken.None);

            // Completion needs both the protocol and the root process exit.
            async Task CompletionAsync()
            {
                await protocol.ConfigureAwait(false);
                await io.RootExit.ConfigureAwait(false);
            }

            // The pipe workers are settled even when the protocol faults.
            async Task SettleAsync()
            {
                try { await protocol.ConfigureAwait(false); }
                finally { await io.SettlePipeWorkersAsync().ConfigureAwait(false); }
            }

            // GetAwaiter().GetResult() rethrows the protocol's own exception rather than an
            // AggregateException.
            return new NodeSandboxIoOperation<T>(
                CompletionAsync(),
                SettleAsync(),
                () => { },
                () => protocol.GetAwaiter().GetResult());
        }
    }
}
