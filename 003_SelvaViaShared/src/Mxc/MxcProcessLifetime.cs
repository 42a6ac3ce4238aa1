/*
 * Runs a Node process, either in the MXC sandbox or on the host, under one owning lifetime.
 * RunAsync polls the process for its exit code and hands its streams, that exit task and the
 * policy to a caller-supplied IO starter. It then waits for the IO to report ready and tears
 * everything down in a fixed order: stop polling, interrupt and cancel the IO, close output, and
 * kill the process unless its exit was already seen. Last, it waits for the process and the IO
 * tasks, invokes the optional settled callback and disposes the process. OwnedProcess lets the
 * same sequence drive both kinds of process.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Mxc.Sdk.V1;
using SelvaVia.Shared.Telemetry;

namespace SelvaVia.Shared.Mxc;

/// <summary>Input, output and completion streams of a running Node sandbox process.</summary>
public sealed record NodeSandboxProcessIo(
    Stream StandardInput,
    Stream StandardOutput,
    Stream StandardError,
    Task<int> RootExit,
    NodeToolExecutionMode ExecutionMode,
    NodeSandboxPolicy Policy,
    NodeSandboxResources Resources)
{
    internal AdmittedFileInvocation? FileInvocation { get; init; }
    internal Action? InputCloser { get; init; }
    private readonly List<Task> _pipeWorkers = [];
    /// <summary>
    /// Prefers the owning process's input closer when one was supplied; RunAsync always supplies
    /// it, so the stream is disposed directly only for records built elsewhere.
    /// </summary>
    internal void CloseInput()
    {
        if (InputCloser is null)
            StandardInput?.Dispose();
        else
            InputCloser();
    }
    /// <summary>
    /// The lock guards the list because workers may be registered from several threads.
    /// </summary>
    internal void OwnPipeWorkers(Task workers)
    {
        lock (_pipeWorkers)
            _pipeWorkers.Add(workers);
    }
    /// <summary>
    /// Task.WhenAll copies the list when it is called, so workers registered after this call are
    /// not awaited by the returned task.
    /// </summary>
    internal Task SettlePipeWorkersAsync()
    {
        lock (_pipeWorkers)
            return Task.WhenAll(_pipeWorkers);
    }
}

/// <summary>
/// Contract between RunAsync and the IO starter: Ready ends the wait on the caller's token,
/// Interrupt is called during teardown, Settled is awaited before the settled callback, and Result
/// is read only after cleanup finishes.
/// </summary>
internal sealed record NodeSandboxIoOperation<T>(
    Task Ready,
    Task Settled,
    Action Interrupt,
    Func<T> Result);

internal static class MxcProcessLifetime
{
    /// <summary>
    /// Takes ownership of the process and disposes it on every path. Reaching the return requires
    /// that startIo returned, Ready completed without error and no cleanup step threw.
    /// </summary>
    internal static async Task<T> RunAsync<T>(
        OwnedProcess process,
        NodeSandboxPolicy policy,
        NodeSandboxResources resources,
        Func<NodeSandboxProcessIo, CancellationToken, NodeSandboxIoOperation<T>> startIo,
        CancellationToken stop,
        Action? settled = null)
    {
        using var _ = process;
        // There are two linked sources so that exit polling can be stopped as soon as Ready ends,
        // while the IO keeps its token until teardown interrupts it.
        using var ioStop = CancellationTokenSource.CreateLinkedTokenSource(stop);
        using var observationStop = CancellationTokenSource.CreateLinkedTokenSource(stop);
        var rootExit = ObserveRootExitAsync(process, observationStop.Token);
        NodeSandboxIoOperation<T>? io = null;
        try
        {
            io = startIo(new(
                process.StandardInput,
                process.StandardOutput,
                process.StandardError,
                rootExit,
                process.Mode,
                policy,
                resources)
            {
                InputCloser = process.CloseInput,
            }, ioStop.Token);
            // If stop fires first, this throws and the finally below still runs the full teardown.
            await io.Ready.WaitAsync(stop).ConfigureAwait(false);
        }
        finally
        {
            // Once Ready has ended, polling stops, so the RootExit task held by the IO either
            // carries the exit code or ends canceled.
            observationStop.Cancel();
            try
            {
                // A cancellation caused by the stop just requested is expected and swallowed; any
                // other failure propagates after the inner finally runs.
                await rootExit.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (observationStop.IsCancellationRequested)
            {
            }
            finally
            {
                io?.Interrupt();
                await ioStop.CancelAsync().ConfigureAwait(false);
                var closeOutput = Task.Run(process.CloseOutput);
                // A successfully completed rootExit means an exit code was observed, so killing is
                // skipped.
                var kill = rootExit.IsCompletedSuccessfully
                    ? Task.CompletedTask
                    : Task.Run(process.Kill);
                try
                {
                    await Task.WhenAll(closeOutput, kill).ConfigureAwait(false);
                }
                finally
                {
                    // The wait starts only after the close and kill attempts, even if one of them
                    // threw.
                    var wait = process.WaitAsync();
                    try
                    {
                        await Task.WhenAll(
                                wait,
                                io?.Settled ?? Task.CompletedTask,
                                io?.Ready ?? Task.CompletedTask)
                            .ConfigureAwait(false);
                    }
                    finally
                    {
                        // WhenAll lets all three tasks finish even when one fails, so in effect
                        // the callback runs whenever the process wait succeeded, regardless of how
                        // the IO tasks ended.
                        if (wait.IsCompletedSuccessfully &&
                            (io?.Settled.IsCompleted ?? true) &&
                            (io?.Ready.IsCompleted ?? true))
                            settled?.Invoke();
                    }
                }
            }
        }

        // This is evaluated before the using declaration disposes the process.
        return io.Result();
    }

    /// <summary>
    /// Backs off exponentially between polls: the delays are 1, 2, 4, 8, 16 and 32 ms, then 50 ms
    /// each time after that. It ends only with an exit code or by cancellation.
    /// </summary>
    private static async Task<int> ObserveRootExitAsync(OwnedProcess process, CancellationToken stop)
    {
        var pollMs = 1;
        while (true)
        {
            stop.ThrowIfCancellationRequested();
            if (process.TryGetExitCode(out var exitCode))
                return exitCode;
            await Task.Delay(pollMs, stop).ConfigureAwait(false);
            pollMs = Math.Min(pollMs * 2, 50);
        }
    }

    /// <summary>
    /// Hides whether the process runs in the sandbox or on the host, so RunAsync applies one
    /// teardown sequence to both.
    /// </summary>
    internal abstract class OwnedProcess : IDisposable
    {
        internal abstract NodeToolExecutionMode Mode { get; }
        internal abstract Stream StandardInput { get; }
        internal abstract Stream StandardOutput { get; }
        internal abstract Stream StandardError { get; }
        internal abstract bool TryGetExitCode(out int code);
        internal abstract Task WaitAsync();
        internal abstract void Kill();
        internal abstract void CloseOutput();
        internal virtual void CloseInput() => StandardInput?.Dispose();
        public abstract void Dispose();
    }

    internal sealed class NativeProcess(IMxcProcess process, ISelvaViaLogger logger) : OwnedProcess
    {
        private IMxcProcess _process = process;
        private readonly ISelvaViaLogger _logger = logger;

        internal override NodeToolExecutionMode Mode => NodeToolExecutionMode.Sandbox;
        internal override Stream StandardInput => _process.StandardInput;
        internal override Stream StandardOutput => _process.StandardOutput;
        internal override Stream StandardError => _process.StandardError;

        internal override bool TryGetExitCode(out int code) => _process.TryGetExitCode(out code);

        /// <summary>
        /// Waits without a token, so teardown blocks until the sandbox reports the exit, then logs
        /// the exit code and whether the wait timed out.
        /// </summary>
        internal override async Task WaitAsync()
        {
            var result = await _process.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.Info($"[mxc] operation=exit applied=unknown exit={result.ExitCode} timedOut={result.TimedOut}");
        }

        internal override void Kill() => _process.Kill();

        /// <summary>
        /// The finally makes sure the error closer is closed even if closing output throws.
        /// </summary>
        internal override void CloseOutput()
        {
            try
            {
                _process.StandardOutputCloser?.Close();
            }
            finally
            {
                _process.StandardErrorCloser?.Close();
            }
        }

        /// <summary>
        /// Nested using statements dispose in reverse order: the closers first, then the streams,
        /// and the process handle last. Null entries are skipped.
        /// </summary>
        public override void Dispose()
        {
            using (_process)
            using (_process.StandardInput)
            using (_process.StandardOutput)
            using (_process.StandardError)
            using (_process.StandardOutputCloser)
            using (_process.StandardErrorCloser)
            {
            }
        }
    }

    internal sealed class HostProcess(Process process) : OwnedProcess
    {
        internal override NodeToolExecutionMode Mode => NodeToolExecutionMode.Host;
        internal override Stream StandardInput => process.StandardInput.BaseStream;
        internal override Stream StandardOutput => process.StandardOutput.BaseStream;
        internal override Stream StandardError => process.StandardError.BaseStream;

        /// <summary>
        /// Reports 0 as the code while the process is still running; callers must check the return
        /// value.
        /// </summary>
        internal override bool TryGetExitCode(out int code)
        {
            var exited = process.HasExited;
            code = exited ? process.ExitCode : 0;
            return exited;
        }

        internal override Task WaitAsync() => process.WaitForExitAsync();
        /// <summary>
        /// Closes the writer, not just the base stream, so anything buffered in it is flushed
        /// first.
        /// </summary>
        internal override void CloseInput() => process.StandardInput.Close();
        internal override void Kill()
        {
            // The kill includes child processes, so Node's descendants are ended too.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }

        /// <summary>
        /// Host output streams have no separate closer; Dispose releases them.
        /// </summary>
        internal override void CloseOutput()
        {
        }

        public override void Dispose()
        {
            using (process)
            using (process.StandardInput)
            using (process.StandardOutput)
            using (process.StandardError)
            {
            }
        }
    }
}
