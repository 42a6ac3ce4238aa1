using EvdeVio.Helpers;

namespace EvdeVio.Presentation.Usage;

internal static class UsageExportPresenter
{
    /// <summary>The resource key is built from the enum name, as the export notice's message is.</summary>
    public static string Message(UsageExportError error) => LocalizationHelper.GetString("Usage_Export_Error_" + error);
}
