/*
 * Runs one admitted workload from the choice of mode through to cleanup. ExecuteOwnedAsync picks
 * sandbox or host mode, creates the operation directory, resolves the worker image, admits any
 * file invocation and revalidates. It then starts the process either directly or through MXC and
 * hands it to MxcProcessLifetime.RunAsync. Failures before launch are reported as SandboxDenied
 * and later ones as ExecutionFailed. Nested finally blocks release leases, complete or release the
 * cleanup reservation, and release OwnedOperations, in that order.
 */
using System.Diagnostics;
using SelvaVia.Shared.FileTransfer;
using SelvaVia.Shared.Telemetry;

namespace SelvaVia.Shared.Mxc;

public sealed partial class NodeSandboxExecutor
{
    internal static NodeSandboxExecutionException Failure(string reason, NodeToolErrorCategory category)
        => Failure(reason, category, null);

    /// <summary>Returns the upload root paired with a scratch root without creating directories.</summary>
    internal static string GetUploadRoot(string scratchRoot)
        => Path.Combine(Path.GetDirectoryName(scratchRoot)!, "Uploads");

    /// <summary>
    /// Owns one admitted operation from mode selection to cleanup. It always hands back the slot and
    /// the cleanup reservation taken by RunAsync. Host mode is chosen only when Windows cannot run
    /// MXC at all; any other unavailable sandbox fails closed.
    /// </summary>
    private async Task<T> ExecuteOwnedAsync<T>(Workload<T> workload, NodeSandboxPolicy policy, CancellationToken stop,
        Action<NodeToolExecutionMode> selectMode, CancellationToken admissionStop)
    {
        // These stay null until acquired, so the finally blocks release only what this call
        // obtained.
        MxcOwnedOperation? operation = null;
        FixedFileWorkerLease? image = null;
        IDisposable? uploads = null;
        var mode = NodeToolExecutionMode.Sandbox;
        // launched picks the error category and, together with settled, the flag passed to
        // cleanup.
        var launched = false;
        var settled = false;
        try
        {
            var availability = _availability();
            if (!availability.CanRunSystemRunSandbox)
            {
                // A probe failure or a missing base container fails closed; only an unsupported
                // platform falls through to host mode.
                if (!availability.IsWindowsUnsupported)
                    throw Failure("The Node Sandbox is unavailable on this PC. Review Node Sandbox settings, then retry.",
                        NodeToolErrorCategory.SandboxDenied, NodeToolExecutionMode.Sandbox);
                mode = NodeToolExecutionMode.Host;
            }
            selectMode(mode);
            // Cancellation is checked after the mode is reported and before the operation
            // directory is created.
            admissionStop.ThrowIfCancellationRequested();
            operation = MxcOwnedOperation.Create(_scratchRoot);
            var payloadCache = GetPayloadCacheRoot(_scratchRoot);
            image = workload.ResolveImage(payloadCache, admissionStop) ??
                throw Failure("The command image is unavailable.", NodeToolErrorCategory.SandboxDenied, mode);
            // Admit runs before revalidation; because uploads is an out parameter, an upload
            // reservation taken there is still disposed in finally if revalidation throws.
            var admitted = Admit(workload, out uploads);
            await workload.RevalidateAsync(admissionStop, mode).ConfigureAwait(false);
            var command = workload.Command(image);
            MxcProcessLifetime.OwnedProcess process;
            NodeSandboxResources? resources = null;
            if (mode == NodeToolExecutionMode.Host)
            {
                // Host mode passes each argv element through ArgumentList, so the quoting used for
                // the MXC command line does not apply here.
                var start = new ProcessStartInfo(command.Argv[0])
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = operation.Directory,
                };
                foreach (var argument in command.Argv.Skip(1)) start.ArgumentList.Add(argument);
                admissionStop.ThrowIfCancellationRequested();
                process = StartHost(start);
                // Set only after StartHost returns, so a failed host start is reported as
                // SandboxDenied.
                launched = true;
            }
            else
            {
                // The scratch root and payload cache are passed as executor-private paths.
                resources = NodeSandboxResources.Create(policy.Settings, _context(), operation.Directory,
                    image.PayloadDirectory, admitted?.UploadRoot, [_scratchRoot, payloadCache]);
                var request = MxcRequestBuilder.Build(command, resources, operation.Directory);
                ProbeContainedRequest(request);
                admissionStop.ThrowIfCancellationRequested();
                // From here the launch may have happened even if spawning throws.
                launched = true;
                process = new MxcProcessLifetime.NativeProcess(await _spawn(request).ConfigureAwait(false), _logger);
            }
            _logger.Info($"[mxc] operation=start mode={mode}");
            // The workload sees the admitted invocation in place of its I/O record's
            // FileInvocation, and settled is set before ProcessSettled runs.
            return await MxcProcessLifetime.RunAsync(process, policy, resources!,
                (io, token) => workload.StartIo(io with { FileInvocation = admitted }, token), stop,
                () => { settled = true; workload.ProcessSettled(); }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not (NodeSandboxExecutionException or FileCommandException or OperationCanceledException))
        {
            // Example: a spawn error after launched is set becomes "The command failed: " plus its
            // message, with ExecutionFailed; the same error before that point keeps its bare
            // message, with SandboxDenied.
            throw launched
                ? Failure("The command failed: " + ex.Message, NodeToolErrorCategory.ExecutionFailed, mode)
                : Failure(ex.Message, NodeToolErrorCategory.SandboxDenied, mode);
        }
        finally
        {
            // Each step sits in its own finally, so a throw while disposing leases still completes
            // cleanup and releases the operation.
            try { new ExecutionLeases(image, uploads).Dispose(); }
            finally
            {
                try
                {
                    // The completion flag is false only when a launch happened and the process
                    // never settled.
                    if (operation is null) _cleanup.ReleaseUncreated();
                    else await _cleanup.CompleteAsync(operation, settled || !launched).ConfigureAwait(false);
                }
                finally { OwnedOperations.Release(); }
            }
        }
    }

    /// <summary>
    /// Uploads reserve the root first and Reap needs the root it was asked to clean. Other file
    /// operations get an empty root.
    /// </summary>
    private AdmittedFileInvocation? Admit<T>(Workload<T> workload, out IDisposable? uploads)
    {
        uploads = null;
        // Without a file invocation nothing is admitted and the sandbox gets no upload root.
        if (workload.FileInvocation is not { } invocation) return null;
        // Operations other than upload and reap keep an empty root, which
        // NodeSandboxResources.Create leaves out of the writable list.
        var uploadRoot = "";
        var expected = invocation.ExpectedRoot;
        if (invocation.Operation == FileOperation.Upload)
        {
            uploadRoot = invocation.UploadRoot ?? GetUploadRoot(_scratchRoot);
            var reserved = workload.ReserveUploadRoot(uploadRoot);
            // From here on, disposing uploads calls UploadReservationSettled.
            uploads = new Settlement(workload.UploadReservationSettled);
            // An identity without a device and inode names a root that does not exist yet.
            expected ??= string.IsNullOrEmpty(reserved.Device) || string.IsNullOrEmpty(reserved.Inode) ? null : reserved;
        }
        else if (invocation.Operation == FileOperation.ReapUploads)
        {
            // A reap without a selected root throws FileCommandException, which ExecuteOwnedAsync
            // rethrows unchanged.
            uploadRoot = invocation.UploadRoot ?? throw new FileCommandException(
                "UPLOAD_CLEANUP_BLOCKED", "No upload root was selected for cleanup.", false);
        }
        return new AdmittedFileInvocation(invocation.Operation, uploadRoot, expected);
    }

    /// <summary>
    /// Adapts a callback to IDisposable; every Dispose call invokes it again.
    /// </summary>
    private sealed class Settlement(Action settled) : IDisposable
    {
        public void Dispose() => settled();
    }
}
