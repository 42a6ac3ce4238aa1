/*
 * Runs file commands in a worker process started by a sandbox executor, and talks to it in
 * length-prefixed packets over the worker's standard pipes. ExecuteAsync and RecoverUploadsAsync
 * each wrap ExchangeAsync in a FixedFileWorkload. ExchangeAsync sends one Request packet, then
 * passes Listen and Message packets between the worker and an optional invocation channel until a
 * Result packet arrives. Three long-running tasks feed the worker's stdin from a bounded channel,
 * copy stdout packets into a second bounded channel and drain stderr, and one linked cancellation
 * source tells them to stop. Upload admission is handed to the UploadAdmission callback, and
 * retention and settled uploads are reported through the two events.
 */
using System.Buffers;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using SelvaVia.Shared.Mxc;
using SelvaVia.Shared.Telemetry;
namespace SelvaVia.Shared.FileTransfer;
/// <summary>Sandbox-aware file stream and system-archive operations.</summary>
public sealed class FileOperations : IUploadRetentionOperations
{
    /// <summary>
    /// Source of every workload run here; it supplies the worker's pipes, execution mode, resources
    /// and policy.
    /// </summary>
    private readonly NodeSandboxExecutor executor;

    public FileOperations(NodeSandboxExecutor executor) => this.executor = executor;

    /// <summary>
    /// Raised after ExecuteAsync returns a result that carries a retention state, whether or not
    /// the outcome was Ok.
    /// </summary>
    public event Action<UploadRetentionState>? RetentionChanged;
    /// <summary>
    /// Raised with the admitted upload root when the executor signals that the reservation settled;
    /// it is not raised if no root was admitted.
    /// </summary>
    public event Action<string>? UploadSettled;
    /// <summary>
    /// Must be set before any upload: the ReserveUpload callback in ExecuteAsync throws
    /// UPLOAD_CLEANUP_BLOCKED while it is null.
    /// </summary>
    public Func<string, UploadRootIdentity>? UploadAdmission { get; set; }

    /// <summary>
    /// Unary fetch. It returns null for a missing path or a directory, throws FileCommandException
    /// for any other failure, and otherwise returns the decoded bytes.
    /// </summary>
    public async Task<byte[]?> ReadContentAsync(string path, long maximumBytes, CancellationToken stop)
    {
        // The limit is capped at FileLimits.UnaryBytes, so a larger maximumBytes still reads no
        // more than that cap. No channel is passed, so this call is never bidirectional.
        var outcome = await ExecuteAsync(new FileCommandRequest(
            FileOperation.Fetch, path, false, false, null, null, null,
            Math.Min(maximumBytes, FileLimits.UnaryBytes), false, FileLimits.DefaultPageEntries),
            cancellationToken: stop).ConfigureAwait(false);
        if (!outcome.Outcome.Ok)
        {
            if (outcome.Outcome.Code is "NOT_FOUND" or "IS_DIRECTORY")
            {
                return null;
            }

            // When the worker gave no code or message, READ_ERROR and a generic message are used.
            throw new FileCommandException(outcome.Outcome.Code ?? "READ_ERROR",
                outcome.Outcome.Message ?? "The file could not be read.");
        }

        return StrictFileBase64.Decode(outcome.Payload.GetProperty("base64").GetString());
    }

    /// <summary>
    /// The call is bidirectional only for Create, or for a binary Fetch, when a channel is given
    /// and the command is not preflight-only; only then does it get the transfer timeout.
    /// </summary>
    public async Task<FileOperationResult> ExecuteAsync(
        FileCommandRequest command,
        IFileInvocationChannel? channel = null,
        CancellationToken cancellationToken = default)
    {
        var bidirectional = channel != null && !command.PreflightOnly &&
            (command.Operation == FileOperation.Create ||
             (command.Operation == FileOperation.Fetch && command.Binary));
        // This value is written by ReserveUpload and read by UploadReservationSettled; both
        // closures share it within this one call.
        string? admittedUploadRoot = null;
        // Timeout: the transfer limit when bidirectional, the operation limit for Archive,
        // otherwise 0. For Upload, the invocation also carries the size that
        // StrictFileBase64.Inspect reports for the base64 content, checked against
        // FileLimits.UnaryBytes.
        var result = await executor.RunFileAsync(new FixedFileWorkload<FileOperationResult>(
            (io, stop) => ExchangeAsync(io, command, channel, null, stop),
            bidirectional ? FileLimits.TransferTimeoutMs :
                command.Operation == FileOperation.Archive ? FileLimits.OperationTimeoutMs : 0,
            bidirectional)
        {
            Invocation = new FixedFileInvocation(command.Operation, null, null, command.Operation == FileOperation.Upload ?
                StrictFileBase64.Inspect(command.ContentBase64, FileLimits.UnaryBytes, true) : 0),
            ReserveUpload = root =>
            {
                // The root is recorded only after UploadAdmission returns. If admission throws,
                // admittedUploadRoot stays null and UploadSettled is never raised for that root.
                var identity = (UploadAdmission ?? throw new FileCommandException(
                    "UPLOAD_CLEANUP_BLOCKED", "Upload retention must be started before accepting uploads.")).Invoke(root);
                admittedUploadRoot = root;
                return identity;
            },
            UploadReservationSettled = () =>
            {
                if (admittedUploadRoot != null)
                {
                    UploadSettled?.Invoke(admittedUploadRoot);
                }
            }
        }, cancellationToken).ConfigureAwait(false);
        // Retention is reported only when the executor's result includes it.
        if (result.Retention is { } retention)
        {
            RetentionChanged?.Invoke(retention);
        }
        return result;
    }

    /// <summary>
    /// Runs a ReapUploads command for rootPath with no channel and a zero timeout. The identity
    /// goes both into the invocation and to ExchangeAsync as reapRoot. No events are raised here.
    /// </summary>
    public Task<FileOperationResult> RecoverUploadsAsync(
        string rootPath, UploadRootIdentity identity, CancellationToken stop) =>
        executor.RunFileAsync(new FixedFileWorkload<FileOperationResult>(
            (io, token) => ExchangeAsync(io,
                new FileCommandRequest(FileOperation.ReapUploads, "", false, false, null, null, null,
                    FileLimits.DefaultUnaryBytes, false, FileLimits.DefaultPageEntries), null, identity, token), 0, false)
        {
            Invocation = new FixedFileInvocation(FileOperation.ReapUploads, rootPath, identity, 0)
        }, stop);

    /// <summary>
    /// Carries one request and its result over the worker's pipes. On the way it relays listener
    /// traffic and checks that the worker's root process exited with code 0.
    /// </summary>
    private async Task<FileOperationResult> ExchangeAsync(NodeSandboxProcessIo io,
        FileCommandRequest command, IFileInvocationChannel? channel, UploadRootIdentity? reapRoot,
        CancellationToken stop)
    {
        // Stdin and stdout are required. Stderr is optional and is only drained when present.
        var input = io.StandardInput ?? throw new IOException("The fixed worker has no input pipe.");
        var output = io.StandardOutput ?? throw new IOException("The fixed worker has no output pipe.");
        // The upload root is resolved only for Upload and ReapUploads. The invocation's expected root
        // takes precedence over reapRoot.
        var admission = CreateAdmission(io, reapRoot!,
            command.Operation is FileOperation.Upload or FileOperation.ReapUploads);
        // Outbound queue with capacity 1 and Wait mode, so a second packet waits until the writer
        // task has taken the first. The request send and the listener callback both write here,
        // hence SingleWriter is false.
        var writes = System.Threading.Channels.Channel.CreateBounded<FilePacket>(
            new System.Threading.Channels.BoundedChannelOptions(1) { SingleReader = true,
                SingleWriter = false, FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait });
        // Inbound queue. Only the reader task writes and only the main loop reads. With capacity
        // 1, the reader does not pull another frame from stdout until the previous one has been
        // taken.
        var reads = System.Threading.Channels.Channel.CreateBounded<FilePacket>(
            new System.Threading.Channels.BoundedChannelOptions(1) { SingleReader = true,
                SingleWriter = true, FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait });
        // Linked to stop and cancelled in finally, which signals all three pump tasks to stop once
        // a result or an error is reached.
        using var sessionStop = CancellationTokenSource.CreateLinkedTokenSource(stop);
        var token = sessionStop.Token;
        // Runs on its own long-running thread. Host mode uses the cancellable async write; sandbox
        // mode uses the synchronous write.
        var writer = Task.Factory.StartNew(() =>
        {
            try
            {
                // The loop ends when writes is completed in finally, or through cancellation,
                // which is swallowed.
                while (writes.Reader.WaitToReadAsync(token).AsTask().GetAwaiter().GetResult())
                {
                    while (writes.Reader.TryRead(out var outbound))
                    {
                        if (io.ExecutionMode == NodeToolExecutionMode.Host)
                        {
                            FileWorkerProtocol.WriteAsync(input, outbound, token).GetAwaiter().GetResult();
                        }
                        else
                        {
                            FileWorkerProtocol.Write(input, outbound.Kind, outbound.Bytes);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // A write failure completes the inbound queue with the same exception, so the main
                // loop sees the failure when it reads.
                reads.Writer.TryComplete(ex);
                throw;
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        io.OwnPipeWorkers(writer);
        var reader = Task.Factory.StartNew(() =>
        {
            try
            {
                FilePacket inbound;
                // Forwards frames until a Result frame, which is forwarded too and ends the loop;
                // no frame after a Result is read.
                do
                {
                    inbound = io.ExecutionMode == NodeToolExecutionMode.Host
                        ? FileWorkerProtocol.ReadAsync(output, token).GetAwaiter().GetResult()
                        : FileWorkerProtocol.Read(output);
                    reads.Writer.WriteAsync(inbound, token).AsTask().GetAwaiter().GetResult();
                } while (inbound.Kind != FilePacketKind.Result);
                // Completing after the Result lets WaitToReadAsync return false if the main loop
                // asks again.
                reads.Writer.TryComplete();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancellation completes the inbound queue without an error.
                reads.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                reads.Writer.TryComplete(ex);
                throw;
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        io.OwnPipeWorkers(reader);
        // Reads stderr in 4096-byte chunks until end of stream and discards the bytes, keeping
        // that pipe drained.
        var errors = Task.Factory.StartNew(() =>
        {
            if (io.StandardError == null) return;
            var buffer = new byte[4096];
            try
            {
                int read;
                do
                {
                    read = io.ExecutionMode == NodeToolExecutionMode.Host
                        ? io.StandardError.ReadAsync(buffer, token).AsTask().GetAwaiter().GetResult()
                        : io.StandardError.Read(buffer, 0, buffer.Length);
                } while (read != 0);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        io.OwnPipeWorkers(errors);
        IAsyncDisposable? listener = null;
        try
        {
            // The first packet is always the Request, carrying the protocol version, the admission
            // and the command.
            var request = new FileWorkerRequest(FileWorkerProtocol.Version, admission, command);
            await writes.Writer.WriteAsync(new FilePacket(FilePacketKind.Request,
                JsonSerializer.SerializeToUtf8Bytes(request, FileJson.Options)), token).ConfigureAwait(false);
            while (await reads.Reader.WaitToReadAsync(token).ConfigureAwait(false))
            {
                var packet = await reads.Reader.ReadAsync(token).ConfigureAwait(false);
                switch (packet.Kind)
                {
                    case FilePacketKind.Listen:
                        // A Listen packet is accepted once, and only when a channel exists and the
                        // command is not preflight-only.
                        if (channel == null || listener != null || command.PreflightOnly)
                        {
                            throw new IOException("Unexpected file-worker listener registration.");
                        }
                        // Each channel message over FileLimits.MessageBytes throws. Any other
                        // message is copied and queued to the worker as a Message packet, sharing
                        // the outbound queue with the request.
                        listener = await channel.ListenAsync(async (message, ct) =>
                        {
                            if (message.Length > FileLimits.MessageBytes)
                            {
                                throw new InvalidDataException("A file message exceeds 1 MiB.");
                            }
                            await writes.Writer.WriteAsync(new FilePacket(FilePacketKind.Message,
                                message.ToArray()), ct).ConfigureAwait(false);
                        }, token).ConfigureAwait(false);
                        break;
                    case FilePacketKind.Message:
                        // Worker messages are accepted only after a listener exists, and are
                        // passed on to the channel unchanged.
                        if (channel == null || listener == null)
                        {
                            throw new IOException("Unexpected file-worker message.");
                        }
                        await channel.SendAsync(packet.Bytes, token).ConfigureAwait(false);
                        break;
                    case FilePacketKind.Result:
                        // The result is returned only when the root process exits with code 0. The
                        // admission's mode, reason and policy revision are attached as Execution.
                        var result = FileWorkerProtocol.Json<FileOperationResult>(packet);
                        if (await io.RootExit.WaitAsync(token).ConfigureAwait(false) != 0)
                        {
                            throw new IOException("The fixed file worker did not exit successfully.");
                        }

                        return result with
                        {
                            Execution = new FileExecutionInfo(admission.ExecutionMode,
                                admission.Reason, admission.PolicyRevision)
                        };
                    default:
                        throw new IOException("Unexpected file-worker packet.");
                }
            }
            // Reached when the inbound queue is completed before any Result packet arrives.
            throw new EndOfStreamException("The fixed worker returned no result.");
        }
        finally
        {
            // Cancels the pumps first, then completes the outbound queue so the writer loop ends,
            // then disposes the listener if one was registered.
            sessionStop.Cancel();
            writes.Writer.TryComplete();
            if (listener != null)
            {
                await listener.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Builds the admission that is sent with the request. Sandbox mode must have resources and
    /// host mode must not; any other combination throws.
    /// </summary>
    internal static FileWorkerAdmission CreateAdmission(NodeSandboxProcessIo io,
        UploadRootIdentity root, bool resolveUploadRoot = true)
    {
        if ((io.ExecutionMode == NodeToolExecutionMode.Sandbox && io.Resources == null) ||
            (io.ExecutionMode == NodeToolExecutionMode.Host && io.Resources != null))
        {
            throw new IOException("The file operation has an invalid admitted execution mode.");
        }

        // Null in host mode, which leaves the admission without data access. Otherwise protected
        // paths and executor-private paths are merged into one list.
        var data = io.Resources?.DataAccess;
        var invocation = io.FileInvocation;
        if (resolveUploadRoot && invocation == null)
        {
            // Upload and ReapUploads cannot proceed without the upload storage chosen for this
            // invocation.
            throw new IOException("Upload storage was not selected by the executor.");
        }

        // Without upload resolution the upload root is an empty string and the invocation may be
        // null. The expected root is the invocation's when there is one, otherwise the root
        // argument.
        var uploadRoot = resolveUploadRoot ? invocation!.UploadRoot : "";
        // Host mode is sent as "host" with the reason "windows_unsupported"; sandbox mode has no
        // reason. The maximum transfer size comes from the policy settings.
        return new FileWorkerAdmission(
            io.ExecutionMode == NodeToolExecutionMode.Host ? "host" : "sandbox",
            io.ExecutionMode == NodeToolExecutionMode.Host ? "windows_unsupported" : null, io.Policy.Revision, io.Policy.Fingerprint,
            data == null ? null : new FileDataAccess(data.ReadonlyPaths.ToArray(),
                data.ReadwritePaths.ToArray(), data.DeniedPaths.ToArray(),
                data.ProtectedPaths.Concat(data.ExecutorPrivatePaths).ToArray()),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), uploadRoot,
            invocation?.ExpectedRoot ?? root, io.Policy.Settings.SandboxMaxTransferBytes,
            invocation?.Operation);
    }
}
/// <summary>
/// Turns the execution-mode string in a response back into the enum. A missing value or any other
/// string gives null.
/// </summary>
internal static class FileOutcomeTelemetry
{
    internal static NodeToolExecutionMode? ExecutionMode(NodeInvokeResponse response) =>
        response.FileExecution?.ExecutionMode switch
        {
            "sandbox" => NodeToolExecutionMode.Sandbox,
            "host" => NodeToolExecutionMode.Host,
            _ => null
        };
}
