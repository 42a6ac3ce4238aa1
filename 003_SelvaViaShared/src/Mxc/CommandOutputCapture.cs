/*
 * Captures a child process's stdout and stderr into two byte-budgeted text buffers and combines
 * them with the root process exit into a CommandResult. Each BoundedStream reads raw bytes, either
 * asynchronously or by blocking, and sniffs a byte-order mark to pick a decoder. It decodes to
 * UTF-16 while keeping surrogate pairs whole, and stops keeping text once its UTF-8 size would
 * pass the budget. BindRootExit must run before CaptureRootExit or Snapshot can record an exit,
 * which is read at most once and cached under _exitLock. The static helpers wait for exit or
 * interruption, then give the output drains a short, cancellable grace period.
 */
using System.Runtime.CompilerServices;
using System.Text;
using SelvaVia.Shared.Telemetry;

namespace SelvaVia.Shared.Mxc;

internal sealed class CommandOutputCapture(long byteBudget)
{
    private readonly object _exitLock = new();
    private Task? _rootExit;
    private Func<(int ExitCode, bool TimedOut)>? _readExit;
    /// <summary>
    /// Null until the exit is observed; Snapshot then reports exit code -1 and takes the timeout
    /// flag from its deadlineExpired argument.
    /// </summary>
    private (int ExitCode, bool TimedOut)? _exit;
    internal BoundedStream StandardOutput { get; } = new(byteBudget);
    internal BoundedStream StandardError { get; } = new(byteBudget);
    internal void BindRootExit(Task rootExit, Func<(int ExitCode, bool TimedOut)> readExit)
    {
        lock (_exitLock) { _rootExit = rootExit; _readExit = readExit; }
    }
    internal void CaptureRootExit()
    {
        // Only a successfully completed root task is read; a faulted or cancelled one leaves _exit
        // null for good.
        lock (_exitLock)
            if (_exit is null && _rootExit?.IsCompletedSuccessfully == true) _exit = _readExit!();
    }
    internal CommandResult Snapshot(
        NodeToolExecutionMode mode,
        bool deadlineExpired = false)
    {
        (int ExitCode, bool TimedOut)? exit;
        // Monitor locks are re-entrant, so the nested lock in CaptureRootExit is fine, and capture
        // plus read happen as one step.
        lock (_exitLock)
        {
            CaptureRootExit();
            exit = _exit;
        }
        var timedOut = exit?.TimedOut ?? deadlineExpired;
        var exitCode = exit?.ExitCode ?? -1;
        return new CommandResult
        {
            Stdout = StandardOutput.Snapshot(deadlineExpired), Stderr = StandardError.Snapshot(deadlineExpired),
            ExitCode = exitCode, TimedOut = timedOut,
            ExecutionMode = mode,
            ErrorCategory = timedOut ? NodeToolErrorCategory.DeadlineExceeded
                : exitCode == 0 ? NodeToolErrorCategory.None : NodeToolErrorCategory.ExecutionFailed,
        };
    }
    // Wait on the captured root-process task, not a reusable process object.
    internal static async Task WaitForExitOrInterruptionAsync(
        Task exit, Task output, Task error, CancellationToken stop)
    {
        // Asynchronous continuations keep the awaiting caller from resuming inline on the
        // cancellation callback or on a drain's continuation thread.
        TaskCompletionSource interrupted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = stop.Register(() => interrupted.TrySetResult());
        // Only a faulted drain counts as an interruption; a drain that finishes normally or is
        // cancelled does not end the wait early.
        foreach (var drain in new[] { output, error })
            drain.ContinueWith(_ => interrupted.TrySetResult(),
                CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion |
                    TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        await Task.WhenAny(exit, interrupted.Task).ConfigureAwait(false);
    }
    // The 500 ms drain window starts once process exit is observed; `stop`
    // still preempts the grace so cancellation stays immediate.
    internal static async Task DrainAfterExitAsync(
        Task drains, CancellationToken stop)
    {
        using var grace = CancellationTokenSource.CreateLinkedTokenSource(stop);
        grace.CancelAfter(500);
        // The filter also matches when stop fires, because grace is linked to it, so timeout and
        // cancellation both return quietly; a faulted drain still throws.
        try { await drains.WaitAsync(grace.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (grace.IsCancellationRequested) { }
    }
    internal sealed class BoundedStream
    {
        private const string Marker = "\n[truncated]";
        private readonly object _gate = new();
        private readonly int _cap;
        private readonly StringBuilder _text;
        /// <summary>
        /// Holds up to four leading bytes while the byte-order mark is still undecided.
        /// </summary>
        private readonly byte[] _prefix = new byte[4];
        private readonly char[] _chars = new char[8194];
        private int _prefixLength;
        private Decoder? _decoder;
        private int _retained;
        private bool _truncated, _completed, _interrupted;
        /// <summary>
        /// A high surrogate left at the end of one decode batch, kept so it can pair with a low
        /// surrogate from the next batch.
        /// </summary>
        private char? _pendingHigh;
        public BoundedStream(long byteBudget)
        {
            // Negative budgets become 0, so nothing is kept; the initial buffer capacity is at
            // most 8192.
            _cap = (int)Math.Clamp(byteBudget, 0, int.MaxValue - 16);
            _text = new((int)Math.Min(Math.Max(byteBudget, 0), 8192));
        }
        internal async Task CollectAsync(Stream? stream, CancellationToken stop = default)
        {
            if (stream is null) { Complete(); return; }
            var bytes = new byte[8192];
            try
            {
                while (true)
                {
                    var read = await stream.ReadAsync(bytes, stop).ConfigureAwait(false);
                    if (read == 0) { Complete(); return; }
                    Append(bytes.AsSpan(0, read));
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { Interrupt(); }
        }
        internal void Collect(Stream? stream)
        {
            if (stream is null) { Complete(); return; }
            var bytes = new byte[8192];
            try
            {
                while (true)
                {
                    var read = stream.Read(bytes, 0, bytes.Length);
                    if (read == 0) { Complete(); return; }
                    Append(bytes.AsSpan(0, read));
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            {
                // I/O or disposal errors are swallowed only after Interrupt, when the stream may
                // have been closed on purpose; otherwise they are rethrown.
                lock (_gate) if (!_interrupted) throw;
            }
        }
        /// <summary>
        /// Ignored once the stream has completed, so a fully read stream is never marked truncated.
        /// </summary>
        internal void Interrupt() { lock (_gate) if (!_completed) _interrupted = true; }
        internal string Snapshot(bool incomplete = false)
        {
            lock (_gate)
            {
                var value = _text.ToString();
                // Text that was neither truncated nor interrupted is returned as is. So is any
                // text when the cap cannot even hold the marker.
                if ((!_truncated && !_interrupted && (!incomplete || _completed)) || _cap < Marker.Length)
                    return value;

                var limit = _cap - Marker.Length;
                var bytes = 0;
                var chars = 0;
                // Trims on rune boundaries so that text plus the 12-character marker fits the cap.
                // With cap 20 the limit is 8, and "héllo wörld" stops before ö (8 + 2 > 8), giving
                // "héllo w".
                foreach (var rune in value.EnumerateRunes())
                {
                    if (bytes + rune.Utf8SequenceLength > limit) break;
                    bytes += rune.Utf8SequenceLength;
                    chars += rune.Utf16SequenceLength;
                }

                return value[..chars] + Marker;
            }
        }
        private void Append(ReadOnlySpan<byte> bytes)
        {
            lock (_gate)
            {
                // Feeds bytes one at a time into _prefix until SelectEncoding settles. The prefix
                // never passes four bytes, since IsPrefixOf fails once the held length reaches a
                // BOM's length.
                while (_decoder is null && !bytes.IsEmpty)
                {
                    _prefix[_prefixLength++] = bytes[0];
                    bytes = bytes[1..];
                    SelectEncoding(false);
                }
                if (_decoder is not null) Decode(bytes, false);
            }
        }
        private void Complete()
        {
            lock (_gate)
            {
                if (!_interrupted)
                {
                    // At end of input an undecided prefix is forced to a decision; eof makes
                    // SelectEncoding skip its waiting returns.
                    if (_decoder is null) SelectEncoding(true);
                    // Flushes the decoder; a still-pending high surrogate becomes U+FFFD.
                    Decode(default, true);
                }
                _completed = true;
            }
        }
        private void SelectEncoding(bool eof)
        {
            Span<byte> prefix = _prefix.AsSpan(0, _prefixLength);
            // UTF-8 without BOM and without throwing on invalid bytes, which decode to replacement
            // characters.
            Encoding encoding = new UTF8Encoding(false, false);
            var preamble = 0;
            if (prefix.StartsWith(new byte[] { 0xff, 0xfe, 0, 0 }))
            {
                encoding = new UTF32Encoding(false, false);
                preamble = 4;
            }
            else if (prefix.StartsWith(new byte[] { 0, 0, 0xfe, 0xff }))
            {
                encoding = new UTF32Encoding(true, false);
                preamble = 4;
            }
            else if (prefix.StartsWith(new byte[] { 0xef, 0xbb, 0xbf }))
                preamble = 3;
            else if (prefix.StartsWith(new byte[] { 0xfe, 0xff }))
            {
                encoding = Encoding.BigEndianUnicode;
                preamble = 2;
            }
            else if (prefix.StartsWith(new byte[] { 0xff, 0xfe }))
            {
                // FF FE is either a UTF-16LE mark or the start of FF FE 00 00. FF FE 41 picks
                // UTF-16LE, while FF FE 00 waits for a fourth byte unless at end of input.
                if (eof || _prefixLength == 4 || (_prefixLength == 3 && prefix[2] != 0))
                {
                    encoding = Encoding.Unicode;
                    preamble = 2;
                }
                else if (!eof && IsPrefixOf(new byte[] { 0xff, 0xfe, 0, 0 })) return;
            }
            // Retain only bytes that might still begin a BOM.
            else if (!eof && (IsPrefixOf(new byte[] { 0xff, 0xfe, 0, 0 })
                || IsPrefixOf(new byte[] { 0, 0, 0xfe, 0xff })
                || IsPrefixOf(new byte[] { 0xef, 0xbb, 0xbf })
                || IsPrefixOf(new byte[] { 0xfe, 0xff }))) return;

            // A prefix that matches no BOM falls through to UTF-8 with preamble 0, so the held
            // bytes are decoded as content.
            _decoder = encoding.GetDecoder();
            Decode(prefix[preamble..], false);
        }
        /// <summary>
        /// True only while fewer bytes are held than the BOM's length and they match its start.
        /// </summary>
        private bool IsPrefixOf(ReadOnlySpan<byte> bom) =>
            _prefixLength < bom.Length &&
            bom[.._prefixLength].SequenceEqual(_prefix.AsSpan(0, _prefixLength));
        private void Decode(ReadOnlySpan<byte> bytes, bool eof)
        {
            var decodedCount = _decoder!.GetChars(bytes, _chars, eof);
            var index = 0;
            // A pending high surrogate is settled only when chars arrive or at end of input. It
            // pairs with a leading low surrogate or becomes U+FFFD.
            if (_pendingHigh is { } high)
            {
                if (decodedCount > 0 || eof)
                {
                    if (decodedCount > 0 && char.IsLowSurrogate(_chars[0]))
                    {
                        Span<char> pair = [high, _chars[0]];
                        AppendChars(pair);
                        index = 1;
                    }
                    else AppendChars("�");
                    _pendingHigh = null;
                }
            }
            while (index < decodedCount)
            {
                // A trailing high surrogate is held back so a pair split across reads is appended
                // together.
                if (index == decodedCount - 1 && char.IsHighSurrogate(_chars[index]))
                {
                    _pendingHigh = _chars[index];
                    return;
                }
                // A lone surrogate is appended by itself, and AppendChars charges it the UTF-8
                // size of its replacement.
                var length = char.IsHighSurrogate(_chars[index])
                    && index + 1 < decodedCount && char.IsLowSurrogate(_chars[index + 1]) ? 2 : 1;
                AppendChars(_chars.AsSpan(index, length));
                index += length;
            }
        }
        private void AppendChars(ReadOnlySpan<char> value)
        {
            var bytes = Encoding.UTF8.GetByteCount(value);
            // Once one chunk fails to fit, all later chunks are dropped, so the kept text stays a
            // prefix. With cap 5, "abcd" then "é" sets truncation, and a following "x" is also
            // dropped.
            if (!_truncated && bytes <= _cap - _retained) { _text.Append(value); _retained += bytes; }
            else _truncated = true;
        }
    }
}
