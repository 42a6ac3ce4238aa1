namespace SelvaVia.Shared;

internal static class AsyncEventHandlerGuard
{
    public static async void Run(
        Func<Task> work,
        ISelvaViaLogger? logger,
        string context,
        Action<Exception>? onError = null)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            logger?.Warn($"{context} failed: {ex.Message}");
            onError?.Invoke(ex);
        }
    }
}
