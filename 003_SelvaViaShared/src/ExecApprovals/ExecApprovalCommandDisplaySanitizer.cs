using System.Globalization;
using System.Text;

namespace SelvaVia.Shared.ExecApprovals;

/// <summary>
/// Makes gateway-supplied command and document text safe to show: control and invisible format
/// characters (bidi overrides, zero-width marks) cannot hide or reorder what the user approves.
/// </summary>
public static class ExecApprovalCommandDisplaySanitizer
{
    /// <summary>
    /// Drops control and format characters (tab, CR and LF become spaces) and caps the text at
    /// <paramref name="maxLength"/> characters, the last of them "…" when cut. Null gives "".
    /// </summary>
    public static string SanitizeDocumentText(string? text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || maxLength <= 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder(Math.Min(text.Length, maxLength));
        foreach (var rune in text.EnumerateRunes())
        {
            if (rune.Value is '\t' or '\n' or '\r')
            {
                builder.Append(' ');
            }
            else if (!IsHidden(rune))
            {
                builder.Append(rune.ToString());
            }
        }

        return Cap(builder.ToString(), maxLength);
    }

    /// <summary>
    /// Keeps line breaks and tabs, and shows every other control or format character as a visible
    /// escape such as "\u202E", so the reviewer sees exactly what will run.
    /// </summary>
    public static string SanitizeCommandForReview(string? command)
    {
        if (string.IsNullOrEmpty(command))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(command.Length);
        foreach (var rune in command.EnumerateRunes())
        {
            if (rune.Value is not ('\t' or '\n' or '\r') && IsHidden(rune))
            {
                builder.Append(CultureInfo.InvariantCulture, $"\\u{rune.Value:X4}");
            }
            else
            {
                builder.Append(rune.ToString());
            }
        }

        return builder.ToString();
    }

    private static bool IsHidden(Rune rune) => Rune.GetUnicodeCategory(rune) is
        UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.LineSeparator
        or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse;

    private static string Cap(string text, int maxLength)
    {
        if (text.Length <= maxLength)
        {
            return text;
        }

        var keep = maxLength - 1;
        // A surrogate pair is never split.
        if (keep > 0 && char.IsHighSurrogate(text[keep - 1]))
        {
            keep--;
        }

        return text[..keep] + "…";
    }
}
