using System.Collections.Generic;
using EvdeVio.A2UI.Rendering;
using SelvaVia.Shared;

namespace EvdeVio.Chat;

/// <summary>
/// Keeps at most four load tasks keyed by the exact source string, so concurrent requests for one
/// avatar share a single load.
/// </summary>
internal sealed class AgentAvatarImageCache : IChatAgentAvatarImageSource, IDisposable
{
    internal const int MaximumEntries = 4;

    private readonly object _gate = new();
    private readonly Dictionary<string, LinkedListNode<Entry>> _entries = new(StringComparer.Ordinal);
    private readonly LinkedList<Entry> _leastRecentlyUsed = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly MediaResolver? _resolver;
    private readonly Func<string, CancellationToken, Task<Microsoft.UI.Xaml.Media.ImageSource>> _load;
    private long _revision;
    private bool _disposed;

    /// <summary>Creates the maintained native avatar image loader for application use.</summary>
    internal AgentAvatarImageCache()
        : this(new MediaResolver(new AppLogger()), null)
    {
    }

    /// <summary>Creates an avatar image cache using a fake loader for deterministic testing.</summary>
    /// <param name="load">The fake load operation.</param>
    internal AgentAvatarImageCache(Func<string, CancellationToken, Task<Microsoft.UI.Xaml.Media.ImageSource>>? load)
        : this(null, load)
    {
    }

    /// <summary>Creates the cache over an optional resolver; without a load operation the resolver loads the images.</summary>
    private AgentAvatarImageCache(MediaResolver? resolver, Func<string, CancellationToken, Task<Microsoft.UI.Xaml.Media.ImageSource>>? load)
    {
        _resolver = resolver;
        _load = load ?? LoadWithResolver;
    }

    /// <summary>Increments each time the cache is cleared.</summary>
    public long Revision => Interlocked.Read(ref _revision);

    /// <summary>Returns the shared load for a source, allowing an HTTPS avatar host on the media resolver before it is first requested.</summary>
    public Task<Microsoft.UI.Xaml.Media.ImageSource> LoadImageAsync(string source, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);

        Task<Microsoft.UI.Xaml.Media.ImageSource> load;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_entries.TryGetValue(source, out var existing))
            {
                // A hit moves to the front, so eviction takes the least recently requested source.
                _leastRecentlyUsed.Remove(existing);
                _leastRecentlyUsed.AddFirst(existing);
                load = existing.Value.Load;
            }
            else
            {
                // Only absolute HTTPS sources open their host on the resolver, before the load
                // starts; with a fake loader there is no resolver.
                if (_resolver is not null
                    && Uri.TryCreate(source, UriKind.Absolute, out var uri)
                    && uri.Scheme == Uri.UriSchemeHttps)
                {
                    _resolver.AllowHost(uri.Host);
                }

                // The load runs on the cache lifetime token, not the caller's, so one caller
                // cancelling cannot fail the shared task.
                load = _load(source, _lifetime.Token);
                var node = _leastRecentlyUsed.AddFirst(new Entry(source, load));
                _entries.Add(source, node);
                // A fifth distinct source evicts the oldest; its task is not cancelled, so current
                // awaiters still complete.
                if (_entries.Count > MaximumEntries)
                {
                    var evicted = _leastRecentlyUsed.Last!;
                    _leastRecentlyUsed.RemoveLast();
                    _entries.Remove(evicted.Value.Source);
                }
            }
        }

        // The caller's token only ends this wait; the shared load continues.
        return load.WaitAsync(cancellationToken);
    }

    /// <summary>Removes the four-image set without invalidating in-flight retained readers.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _entries.Clear();
            _leastRecentlyUsed.Clear();
            Interlocked.Increment(ref _revision);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _entries.Clear();
            _leastRecentlyUsed.Clear();
        }

        // Cancelling stops in-flight loads; a second Dispose returns early above.
        _lifetime.Cancel();
        _lifetime.Dispose();
        _resolver?.Dispose();
    }

    private Task<Microsoft.UI.Xaml.Media.ImageSource> LoadWithResolver(string source, CancellationToken cancellationToken)
        => _resolver!.LoadImageAsync(source, cancellationToken);

    private sealed record Entry(string Source, Task<Microsoft.UI.Xaml.Media.ImageSource> Load);
}
