/*
 * Tracks one active gateway speech request at a time: SpeakAsync checks its inputs under a lock,
 * cancels any earlier request, synthesizes audio with a timeout and then passes it to a play
 * delegate from the caller, reporting each phase through Changed. The client, the target, the
 * active token source and its connection epoch are shared state guarded by _gate. SetClient,
 * SetTarget, Stop, a connection status change and Dispose all cancel the active request. After
 * each await, SpeakAsync checks again that its request still matches the current client, target
 * and epoch. GatewaySpeechPresentation turns a state into localized text through resource keys.
 */
using System.Globalization;
using SelvaVia.Shared;

namespace EvdeVio.Chat
{
    /// <summary>
    /// Provider is filled only for Playing and Completed, and Failure only for Failed; Idle and
    /// Synthesizing carry neither.
    /// </summary>
    public sealed record GatewaySpeechPlaybackState(
        GatewaySpeechPhase Phase,
        string? Provider = null,
        GatewaySpeechFailure? Failure = null);

    public sealed class GatewaySpeechPlayback : IDisposable
    {
        private readonly Func<bool> _playbackAllowed;
        private readonly Func<string?> _voice;
        private readonly object _gate = new();
        private IOperatorGatewayClient? _client;
        private string? _target;
        /// <summary>
        /// The identity of this token source is how a running SpeakAsync learns that it has been
        /// superseded, because Retire and newer requests replace it.
        /// </summary>
        private CancellationTokenSource? _active;
        /// <summary>
        /// The client's connection epoch captured when the active request started;
        /// OnConnectionStatus compares it with the live epoch.
        /// </summary>
        private long? _activeEpoch;
        private bool _disposed;
        public event Action<GatewaySpeechPlaybackState>? Changed;

        public GatewaySpeechPlayback(Func<bool>? playbackAllowed = null, Func<string?>? voice = null)
        {
            _playbackAllowed = playbackAllowed ?? (() => true);
            _voice = voice ?? (() => null);
        }

        /// <summary>
        /// A new client moves the StatusChanged subscription and cancels the active request, whose
        /// epoch belongs to the old connection; passing the same instance, or calling after
        /// Dispose, does nothing.
        /// </summary>
        public void SetClient(IOperatorGatewayClient? client)
        {
            lock (_gate)
            {
                if (_disposed || ReferenceEquals(client, _client))
                    return;
                if (_client is not null)
                    _client.StatusChanged -= OnConnectionStatus;
                Retire();
                _client = client;
                if (client is not null)
                    client.StatusChanged += OnConnectionStatus;
            }
        }

        /// <summary>
        /// A target that differs by ordinal comparison cancels the active request, and
        /// EnsureCurrent also fails any request whose captured target no longer matches.
        /// </summary>
        public void SetTarget(string? target)
        {
            lock (_gate)
            {
                if (string.Equals(target, _target, StringComparison.Ordinal))
                    return;
                _target = target;
                Retire();
            }
        }

        /// <summary>
        /// Retire clears _active before cancelling, so the cancelled SpeakAsync publishes nothing,
        /// not even Idle.
        /// </summary>
        public void Stop()
        {
            lock (_gate)
                Retire();
        }

        /// <summary>
        /// The sender check ignores events from a replaced client. For example, a request started
        /// at epoch 5 that receives a status with epoch 6 is retired and reported as
        /// Failed/Disconnected. Handlers of Changed run while _gate is held.
        /// </summary>
        private void OnConnectionStatus(object? sender, ConnectionStatus status)
        {
            lock (_gate)
            {
                if (_client is not null
                    && ReferenceEquals(sender, _client)
                    && _active is not null
                    && (!_client.IsConnectedToGateway
                        || _client.SessionMutationConnectionEpoch != _activeEpoch))
                {
                    Retire();
                    Changed?.Invoke(new GatewaySpeechPlaybackState(GatewaySpeechPhase.Failed,
                        Failure: GatewaySpeechFailure.Disconnected));
                }
            }
        }

        public async Task SpeakAsync(
            string? text,
            bool manual,
            Func<GatewaySpeechAudio, CancellationToken, Task> play,
            string? responseTarget = null,
            CancellationToken cancellationToken = default)
        {
            CancellationTokenSource operation;
            IOperatorGatewayClient? client;
            long? epoch;
            string? target;
            lock (_gate)
            {
                // These early returns publish no state.
                if (_disposed || cancellationToken.IsCancellationRequested
                    || !_playbackAllowed())
                    return;
                // Automatic speech needs a target, and a responseTarget, when given, must equal
                // it; manual speech skips both checks.
                if (!manual && (_target is null || responseTarget is not null
                    && !string.Equals(responseTarget, _target, StringComparison.Ordinal)))
                    return;
                client = _client;
                epoch = client?.SessionMutationConnectionEpoch;
                try
                {
                    if (client is null || epoch is null)
                        throw new GatewaySpeechException(GatewaySpeechFailure.Disconnected);
                    GatewaySpeech.RequireAccess(client, epoch.Value);
                    if (string.IsNullOrWhiteSpace(text) || text.Length > GatewaySpeech.MaximumTextLength)
                        throw new GatewaySpeechException(GatewaySpeechFailure.TextTooLong);
                }
                catch (GatewaySpeechException ex)
                {
                    // A rejected request reports its failure only when nothing else is active, so
                    // it does not overwrite the status of speech that is still running.
                    if (_active is null)
                        Changed?.Invoke(new GatewaySpeechPlaybackState(
                            GatewaySpeechPhase.Failed, Failure: ex.Failure));
                    return;
                }
                // Retiring only after validation succeeds means an invalid request leaves the
                // current one playing.
                Retire();
                target = _target;
                // Linking the sources lets either the caller's token or Retire cancel both
                // synthesis and playback.
                operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _active = operation;
                _activeEpoch = epoch;
            }

            CancellationToken token = operation.Token;
            try
            {
                token.ThrowIfCancellationRequested();
                Publish(operation, new GatewaySpeechPlaybackState(
                    GatewaySpeechPhase.Synthesizing));
                // Validation has already returned unless client and epoch are non-null. WaitAsync
                // throws TimeoutException when the timeout expires.
                GatewaySpeechAudio audio = await client!.SynthesizeSpeechAsync(
                    text!, _voice(), epoch!.Value, token)
                    .WaitAsync(TimeSpan.FromMilliseconds(GatewaySpeech.SynthesisTimeoutMs), token)
                    .ConfigureAwait(false);
                // Client, target or epoch may have changed while synthesis was awaited.
                EnsureCurrent(operation, client, epoch.Value, target, cancellationToken);
                Publish(operation, new GatewaySpeechPlaybackState(
                    GatewaySpeechPhase.Playing, audio.Provider));
                Task playback;
                // Calling play inside the lock after a final check stops Retire from running
                // between the check and the start of playback; a play delegate that blocks would
                // hold _gate for that time.
                lock (_gate)
                {
                    EnsureCurrent(operation, client, epoch.Value, target, cancellationToken);
                    playback = play(audio, token);
                }
                // Cancellation and timeouts go on to their own handlers, and any other fault from
                // playback becomes a Playback failure.
                try
                {
                    await playback.WaitAsync(TimeSpan.FromMilliseconds(GatewaySpeech.PlaybackTimeoutMs), token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (TimeoutException)
                {
                    throw;
                }
                catch (Exception)
                {
                    throw new GatewaySpeechException(GatewaySpeechFailure.Playback);
                }
                Publish(operation, new GatewaySpeechPlaybackState(
                    GatewaySpeechPhase.Completed, audio.Provider));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                lock (_gate)
                    if (!_disposed && ReferenceEquals(_active, operation))
                        Changed?.Invoke(new GatewaySpeechPlaybackState(
                            GatewaySpeechPhase.Idle));
            }
            catch (TimeoutException)
            {
                // Publish runs before Cancel because Publish drops states for cancelled
                // operations. Cancelling afterwards stops the synthesis or playback that is still
                // running after the WaitAsync timeout.
                Publish(operation, new GatewaySpeechPlaybackState(
                    GatewaySpeechPhase.Failed, Failure: GatewaySpeechFailure.TimedOut));
                operation.Cancel();
            }
            catch (GatewaySpeechException ex)
            {
                Publish(operation, new GatewaySpeechPlaybackState(
                    GatewaySpeechPhase.Failed, Failure: ex.Failure));
            }
            catch (Exception)
            {
                Publish(operation, new GatewaySpeechPlaybackState(
                    GatewaySpeechPhase.Failed,
                    Failure: GatewaySpeechFailure.Synthesis));
            }
            finally
            {
                // The slot is cleared only if no newer request has taken it, and the token source
                // is disposed on every path.
                lock (_gate)
                {
                    if (ReferenceEquals(_active, operation))
                    {
                        _active = null;
                        _activeEpoch = null;
                    }
                    operation.Dispose();
                }
            }
        }

        /// <summary>
        /// If the caller cancelled or playback is disallowed, the operation is cancelled so that it
        /// ends on the quiet Idle path. Any other change of disposal, active request, client,
        /// target, connection or epoch throws Disconnected instead.
        /// </summary>
        private void EnsureCurrent(CancellationTokenSource operation,
            IOperatorGatewayClient client, long epoch, string? target,
            CancellationToken callerCancellation)
        {
            lock (_gate)
            {
                if (callerCancellation.IsCancellationRequested || !_playbackAllowed())
                    operation.Cancel();
                operation.Token.ThrowIfCancellationRequested();
                if (_disposed || !ReferenceEquals(_active, operation)
                    || !ReferenceEquals(_client, client)
                    || !string.Equals(_target, target, StringComparison.Ordinal)
                    || !client.IsConnectedToGateway
                    || client.SessionMutationConnectionEpoch != epoch)
                    throw new GatewaySpeechException(GatewaySpeechFailure.Disconnected);
            }
        }

        /// <summary>
        /// States from superseded, cancelled or disposed requests are dropped here.
        /// </summary>
        private void Publish(CancellationTokenSource operation, GatewaySpeechPlaybackState state)
        {
            lock (_gate)
                if (!_disposed && ReferenceEquals(_active, operation) && !operation.IsCancellationRequested)
                    Changed?.Invoke(state);
        }

        /// <summary>
        /// Every caller holds _gate when calling this. Clearing the fields before Cancel means
        /// callbacks triggered by the cancellation already see no active request.
        /// </summary>
        private void Retire()
        {
            CancellationTokenSource? active = _active;
            _active = null;
            _activeEpoch = null;
            active?.Cancel();
        }

        /// <summary>
        /// Dispose can be called more than once. Afterwards, SpeakAsync returns at its disposed
        /// check and SetClient does nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                    return;
                _disposed = true;
                if (_client is not null)
                    _client.StatusChanged -= OnConnectionStatus;
                _client = null;
                Retire();
            }
        }
    }

    public static class GatewaySpeechPresentation
    {
        /// <summary>
        /// Values not listed here, Synthesis among them, fall back to the synthesis failure key.
        /// </summary>
        public static string FailureKey(GatewaySpeechFailure failure) => failure switch
        {
            GatewaySpeechFailure.Disconnected => "GatewayVoice_Disconnected",
            GatewaySpeechFailure.Unsupported => "GatewayVoice_Unsupported",
            GatewaySpeechFailure.Permission => "GatewayVoice_PermissionRequired",
            GatewaySpeechFailure.TextTooLong => "GatewayVoice_TextTooLong",
            GatewaySpeechFailure.InvalidAudio => "GatewayVoice_InvalidAudio",
            GatewaySpeechFailure.UnsupportedAudio => "GatewayVoice_UnsupportedAudio",
            GatewaySpeechFailure.TimedOut => "GatewayVoice_TimedOut",
            GatewaySpeechFailure.Playback => "GatewayVoice_PlaybackFailed",
            _ => "GatewayVoice_SynthesisFailed"
        };

        /// <summary>
        /// A Failed state without a Failure is shown as a synthesis failure. Playing, Completed and
        /// any other phase put Provider into the localized template using the current culture.
        /// </summary>
        public static string Format(GatewaySpeechPlaybackState state,
            Func<string, string> localize) => state.Phase switch
        {
            GatewaySpeechPhase.Idle => string.Empty,
            GatewaySpeechPhase.Failed => localize(FailureKey(
                state.Failure ?? GatewaySpeechFailure.Synthesis)),
            GatewaySpeechPhase.Synthesizing => localize("GatewayVoice_Synthesizing"),
            _ => string.Format(CultureInfo.CurrentCulture,
                localize("GatewayVoice_ActualProvider"), state.Provider)
        };
    }
}
