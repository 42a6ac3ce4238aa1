namespace EvdeVio.Chat;

/// <summary>
/// Terminal proof for growth observed during the initial bottom placement: four settled frames.
/// Framework layout callbacks only prove that a settle is still owed.
/// </summary>
internal sealed class InitialTailVerification
{
    public const int MaxReissues = 2;
    public const int MaxObservedFrames = 120;
    private int _generation;
    private bool _active;
    private bool _reissuePending;
    private bool _tailGrew;
    private int _observedFrames;
    private int _settledFrames;
    private int _reissues;

    public int Start()
    {
        _active = true;
        _reissuePending = false;
        _tailGrew = false;
        _observedFrames = 0;
        _settledFrames = 0;
        _reissues = 0;
        return ++_generation;
    }

    public void Stop()
    {
        _active = false;
        _reissuePending = false;
        _generation++;
    }

    /// <summary>
    /// Also false after Stop, which advances the generation.
    /// </summary>
    public bool IsCurrent(int generation) => _active && generation == _generation;

    /// <summary>Layout changed the settle evidence's geometry, so the settled-frame count starts over.</summary>
    public void GeometryChanged() => _settledFrames = 0;

    /// <summary>An idle tail-size edge occurred while following and awaiting its idle frames.</summary>
    public void TailGrew()
    {
        if (_active)
        {
            _tailGrew = true;
        }
    }

    /// <summary>The bottom anchor reconciled; the verifier ends Done without reissuing.</summary>
    public void ReachedTail() => _tailGrew = false;

    /// <summary>True from idle tail evidence until an idle bottom probe or terminal verdict retires it.</summary>
    public bool OwesReissue => _active && _tailGrew;

    public void ReissueDispatched()
    {
        _reissuePending = false;
        _settledFrames = 0;
    }

    public InitialTailVerdict Observe(bool idle, bool operationPending, bool following, bool atBottom)
    {
        if (!_active)
        {
            return InitialTailVerdict.Done;
        }
        // Leaving follow mode ends verification at once, even with growth still owed.
        if (!following)
        {
            Stop();
            return InitialTailVerdict.Done;
        }
        // Clearing growth before the budget check makes an exhausted budget at the bottom report
        // Done.
        if (atBottom)
        {
            ReachedTail();
        }
        if (++_observedFrames > MaxObservedFrames)
        {
            Stop();
            return !atBottom && _tailGrew ? InitialTailVerdict.Exhausted : InitialTailVerdict.Done;
        }
        // A requested reissue blocks counting until ReissueDispatched.
        if (!idle || operationPending || _reissuePending)
        {
            _settledFrames = 0;
            return InitialTailVerdict.Wait;
        }
        if (++_settledFrames < 4)
        {
            return InitialTailVerdict.Wait;
        }
        // The window restarts, so each later decision needs another four idle frames.
        _settledFrames = 0;
        if (atBottom || !_tailGrew)
        {
            Stop();
            return InitialTailVerdict.Done;
        }
        // With MaxReissues 2, the third owed reissue reports Exhausted.
        if (_reissues >= MaxReissues)
        {
            Stop();
            return InitialTailVerdict.Exhausted;
        }
        _reissues++;
        _reissuePending = true;
        return InitialTailVerdict.Reissue;
    }
}
