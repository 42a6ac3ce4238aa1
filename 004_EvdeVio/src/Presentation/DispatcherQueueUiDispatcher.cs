using Microsoft.UI.Dispatching;

namespace EvdeVio.Presentation;

/// <summary>The UI thread's DispatcherQueue as an <see cref="IUiDispatcher"/>.</summary>
internal sealed class DispatcherQueueUiDispatcher(DispatcherQueue queue) : IUiDispatcher
{
    public bool HasThreadAccess => queue.HasThreadAccess;

    public bool TryEnqueue(Action callback) => queue.TryEnqueue(() => callback());
}
