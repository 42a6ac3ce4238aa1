namespace EvdeVio.Chat;

/// <summary>
/// One-shot tail snaps for reflow evidence observed while following idle history. Resize/content events
/// arm it; only a later settled frame may spend it. This deliberately avoids predicting reflow from a width delta.
/// </summary>
internal sealed class TailReflowCorrection
{
    public const int MaxGrowthCorrections = 8;
    private const int MaxLandingRetries = 2;
    /// <summary>
    /// A single flag: several arms before a consume still yield one snap.
    /// </summary>
    private bool _available;
    private object? _contentRevision;
    private int _growthCredits;
    private int _landingRetries;

    public void Arm() => _available = true;

    public void ViewportResized()
    {
        Arm();
        _growthCredits = MaxGrowthCorrections;
        _landingRetries = 0;
    }

    public void ContentChanged(object? revision)
    {
        // Reference equality; repeating the same revision does not refill credits, and this never
        // arms a snap.
        if (_contentRevision == revision)
        {
            return;
        }
        _contentRevision = revision;
        _growthCredits = MaxGrowthCorrections;
        _landingRetries = 0;
    }

    public bool ArmAfterLanding(bool following, bool atBottom)
    {
        // At most two re-arms per resize or new content revision.
        if (!following || atBottom || _landingRetries >= MaxLandingRetries)
        {
            return false;
        }

        _landingRetries++;
        Arm();
        return true;
    }

    public void ArmForExtentGrowth(
        bool following,
        bool atBottom,
        bool initialPending,
        bool readerOwnsAnchor,
        bool correctionPending = false)
    {
        if (_growthCredits <= 0 || !following || atBottom || initialPending || readerOwnsAnchor || correctionPending)
        {
            return;
        }

        // Up to 8 growth arms per resize or new content revision.
        _growthCredits--;
        Arm();
    }

    /// <summary>Returns true when the caller should issue exactly one tail snap, spending the armed correction.</summary>
    public bool TryConsume(bool following, bool nearBottom, bool initialPending)
    {
        // A refused call leaves the correction armed for a later settled frame.
        if (!_available || !following || nearBottom || initialPending)
        {
            return false;
        }
        _available = false;
        return true;
    }

    public void Clear()
    {
        _available = false;
        // With zero credits, growth cannot arm until a resize or a new revision; the stored
        // revision is kept, so repeating it does not refill.
        _growthCredits = 0;
        _landingRetries = 0;
    }
}
