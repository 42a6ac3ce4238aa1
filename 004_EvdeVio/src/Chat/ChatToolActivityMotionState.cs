namespace EvdeVio.Chat;

/// <summary>Preserves pending tool-details state without falsely animating initial history replay.</summary>
public sealed class ChatToolActivityExpansionState
{
    /// <summary>
    /// A key without an entry reads as collapsed.
    /// </summary>
    private readonly Dictionary<string, bool> _overrides = new(StringComparer.Ordinal);
    private int _collapseVersion;

    /// <summary>
    /// Legacy compatibility overload. Expansion is keyed by activity identity only;
    /// summaries can change as pending work finishes and must not force a new selection.
    /// </summary>
    public bool IsExpanded(string key, ChatToolActivitySummary summary, int collapseVersion)
    {
        return IsExpanded(key, collapseVersion);
    }

    public bool IsExpanded(string key, int collapseVersion)
    {
        ResetIfNeeded(collapseVersion);
        return _overrides.TryGetValue(key, out var isExpanded) && isExpanded;
    }

    public void SetExplicit(string key, bool isExpanded, int collapseVersion)
    {
        ResetIfNeeded(collapseVersion);
        _overrides[key] = isExpanded;
    }

    public bool HasChoice(string key, int collapseVersion)
    {
        ResetIfNeeded(collapseVersion);
        return _overrides.ContainsKey(key);
    }

    /// <summary>
    /// Any change of collapse version, not only an increase, drops every stored choice.
    /// </summary>
    private void ResetIfNeeded(int collapseVersion)
    {
        if (_collapseVersion == collapseVersion) return;
        _collapseVersion = collapseVersion;
        _overrides.Clear();
    }
}

/// <summary>Identifies activity groups newly appended after the committed history snapshot.</summary>
public sealed class ChatToolActivityMotionState
{
    private HashSet<string> _keys = new(StringComparer.Ordinal);
    private (string SessionId, long Generation, long Revision)? _scope;

    /// <summary>Returns only newly appended keys that are currently eligible to animate.</summary>
    public IReadOnlySet<string> Update(
        IEnumerable<string> orderedKeys,
        string sessionId,
        long generation,
        long historyRevision,
        bool historyReady = true,
        bool admitInitial = false,
        IEnumerable<string>? eligibleKeys = null)
    {
        var newlyAppended = new HashSet<string>(StringComparer.Ordinal);

        // A superseded or uncommitted history cannot establish the replay boundary.
        if (!historyReady)
        {
            _scope = null;
            _keys.Clear();
            return newlyAppended;
        }

        var current = (sessionId, generation, historyRevision);
        // Distinct keeps the first occurrence, so the order of the remaining keys is preserved.
        var orderedKeyList = orderedKeys.Distinct(StringComparer.Ordinal).ToList();
        // A null filter makes every appended key eligible. The filter narrows only what is
        // returned, not what is recorded.
        var eligible = eligibleKeys is null ? null : new HashSet<string>(eligibleKeys, StringComparer.Ordinal);
        // This is the position of the last key already seen, or -1 if none was. For example, with
        // previous {a,b} and now [a,b,c,d], it is 1, so c and d are new. With [a,x,b], it is 2, so
        // x is not treated as appended.
        var sharedPrefixEnd = orderedKeyList.FindLastIndex(_keys.Contains);

        // Same-generation history can grow without a boundary, or reach Ready after
        // streaming activity had already established one. Preserve animation across
        // each initial-history prefix transition. Revisions, sessions, and tombstone
        // generations still replace the boundary.
        var sameGenerationPrefixTransition =
            _scope is { } previous &&
            previous.SessionId == sessionId &&
            previous.Generation == generation &&
            sharedPrefixEnd >= 0;
        // Initial admission applies only when no scope is recorded: on first use, or after a
        // not-ready reset.
        var restoreAdmissionAllowed = admitInitial && _scope is null;

        if (_scope == current ||
            sameGenerationPrefixTransition ||
            restoreAdmissionAllowed)
        {
            // Anything after the previously committed prefix is newly appended.
            for (var index = sharedPrefixEnd + 1; index < orderedKeyList.Count; index++)
            {
                if (eligible is null || eligible.Contains(orderedKeyList[index]))
                    newlyAppended.Add(orderedKeyList[index]);
            }
        }

        _scope = current;
        // Ineligible keys are recorded too, so they never animate on a later update. A scope
        // change that fails the checks above returns nothing but still moves the boundary.
        _keys = new HashSet<string>(orderedKeyList, StringComparer.Ordinal);
        return newlyAppended;
    }
}
