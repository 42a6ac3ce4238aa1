using EvdeVio.Services;
using SelvaVia.Shared;

namespace EvdeVio;

/// <summary>The app's <see cref="Logger"/> as the shared library's logger.</summary>
internal sealed class AppLogger : ISelvaViaLogger
{
    public void Info(string message) => Logger.Info(message);

    public void Warn(string message) => Logger.Warn(message);
}
