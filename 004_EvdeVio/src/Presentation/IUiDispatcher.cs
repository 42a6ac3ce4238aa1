namespace EvdeVio.Presentation;

/// <summary>The UI thread's queue: whether the caller is on it, and work queued to it.</summary>
internal interface IUiDispatcher
{
    bool HasThreadAccess { get; }

    bool TryEnqueue(Action callback);
}
