/*
 * Records whether the tool details profile is available, and for which connection epoch and
 * signing device, all guarded by one lock. Snapshot compares those stored values with the client's
 * live state, so a reconnect or a device change reports the profile unavailable without anything
 * being written. Dispose marks the instance as disposed once, bumps the revision and cancels any
 * pending attempt.
 */
using SelvaVia.Shared;
using System;
using System.Threading;

namespace EvdeVio.Chat;

public readonly record struct ChatToolDetailsProfileState(
    long Revision,
    bool IsAvailable);

/// <summary>
/// Tracks whether the operator tool details profile is available for one
/// signing identity on one connected gateway client.
/// </summary>
internal sealed class ChatToolDetailsProfile : IDisposable
{
    private readonly object _gate = new();
    private readonly IOperatorGatewayClient _client;
    private readonly Action _changed;
    private readonly Action<string> _reportFailure;
    private CancellationTokenSource? _attempt;
    private long _revision;
    private long? _epoch;
    private string? _device;
    private string? _profileId;
    private bool _available;
    private bool _retired;
    private bool _disposed;

    public ChatToolDetailsProfile(
        IOperatorGatewayClient client, Action changed, Action<string> reportFailure)
    {
        _client = client;
        _changed = changed;
        _reportFailure = reportFailure;
    }

    internal ChatToolDetailsProfileState Snapshot
    {
        get
        {
            // Client state is read before the lock is taken, so _gate is not held while calling
            // into the client.
            var epoch = _client.SessionMutationConnectionEpoch;
            var device = _client.AuthenticatedSigningDeviceId;
            var connected = _client.IsConnectedToGateway;
            lock (_gate)
            {
                return new(
                    _revision,
                    !_disposed
                        && _available
                        && connected
                        && epoch == _epoch
                        && device == _device);
            }
        }
    }

    /// <summary>
    /// Each read builds a fresh snapshot against the live client state.
    /// </summary>
    internal bool IsAvailable => Snapshot.IsAvailable;

    private static void Cancel(CancellationTokenSource? attempt)
    {
        // A source that has already been disposed is ignored instead of throwing.
        try { attempt?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        CancellationTokenSource? attempt;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _available = false;
            // Bumping the revision lets holders of an earlier snapshot notice the change, even if
            // that snapshot already read unavailable.
            _revision++;
            attempt = _attempt;
            _attempt = null;
        }
        // The cancel runs after the lock is released, so callbacks registered on the token run
        // without _gate held.
        Cancel(attempt);
    }
}
