/*
 * Tracks which keys are closing, under a lock. Every change gets a new, rising revision, so only
 * the most recent SetClosing for a key can later be completed by CompleteClose.
 */
namespace EvdeVio.Chat;

/// <summary>Owns last-exit-wins close state across WinUI composition threads.</summary>
internal sealed class ChatToolDetailsCloseState
{
    private readonly object _gate = new();
    private readonly Dictionary<string, int> _versions = new(StringComparer.Ordinal);
    private HashSet<string> _closingKeys = new(StringComparer.Ordinal);
    private int _revision;

    internal int Revision { get { lock (_gate) return _revision; } }

    internal int SetClosing(string key, bool closing)
    {
        lock (_gate)
        {
            // The returned revision acts as the caller's version token for this key. Any later
            // SetClosing on the same key replaces it.
            var revision = ++_revision;
            _versions[key] = revision;
            var next = new HashSet<string>(_closingKeys, StringComparer.Ordinal);
            if (closing) next.Add(key); else next.Remove(key);
            _closingKeys = next;
            return revision;
        }
    }

    internal IReadOnlySet<string> Snapshot() { lock (_gate) return new HashSet<string>(_closingKeys, StringComparer.Ordinal); }

    internal bool CompleteClose(string key, int version)
    {
        lock (_gate)
        {
            // For example, SetClosing(k, true) returns 5 and SetClosing(k, false) returns 6, so
            // CompleteClose(k, 5) returns false.
            if (!_versions.TryGetValue(key, out var currentVersion) || currentVersion != version || !_closingKeys.Contains(key))
                return false;
            var next = new HashSet<string>(_closingKeys, StringComparer.Ordinal);
            next.Remove(key);
            _closingKeys = next;
            // Bumps Revision so readers can see that the closing set changed.
            _revision++;
            return true;
        }
    }
}
