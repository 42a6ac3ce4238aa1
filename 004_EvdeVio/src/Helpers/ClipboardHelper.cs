/*
 * Puts plain text on the system clipboard. A failure returns false, with an optional warning in
 * the log, instead of throwing. CopyText is the same call with the result discarded.
 */
using EvdeVio.Services;
using Windows.ApplicationModel.DataTransfer;

namespace EvdeVio.Helpers;

internal static class ClipboardHelper
{
    public static bool TryCopyText(string text, bool log = true)
    {
        try
        {
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            // Flush lets the copied text stay on the clipboard after the app exits.
            Clipboard.Flush();
            return true;
        }
        catch (Exception ex)
        {
            if (log)
            {
                Logger.Warn($"Clipboard copy failed: {ex.Message}");
            }

            return false;
        }
    }

    public static void CopyText(string text, bool log) => TryCopyText(text, log);
}
