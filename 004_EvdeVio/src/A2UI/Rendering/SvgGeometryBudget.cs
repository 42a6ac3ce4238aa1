using System;
using System.Runtime.CompilerServices;

namespace EvdeVio.A2UI.Rendering;

// Pre-flight budget for the SVG renderer. The renderer bounds its own parse cost: the scan stops at
// the first budget breach so huge geometry is rejected before it reaches the decoder.
//
// Deliberately a structural byte scan rather than an XML parser or DOM — one linear pass bounds
// memory and CPU together without an XML dependency. Only geometry-carrying attributes
// (d / points) are summed, so ids, style props and hrefs never trip the bound.
internal static class SvgGeometryBudget
{
    /// <summary>
    /// The budget is a running total of d and points value bytes across the whole file, not a
    /// per-attribute cap. For example, three paths of 30,000 bytes each are rejected on the third.
    /// </summary>
    internal const int MaxAttributeChars = 65_536;
    // Deliberate upper bound: generous headroom for real icons while still tiny against attacker geometry.
    internal const int MaxElements = 8_192;

    internal static bool Exceeds(byte[] bytes)
        => FindExceededLimit(bytes) is not SvgBudgetLimit.None;

    /// <summary>
    /// Returns the first limit crossed in document order, so a file over both budgets reports
    /// whichever is reached first. Bytes are matched singly, which is why encodings are screened
    /// before this runs.
    /// </summary>
    internal static SvgBudgetLimit FindExceededLimit(byte[] bytes)
    {
        long geometryChars = 0;
        int elements = 0;
        int i = 0;

        while (i < bytes.Length)
        {
            int lt = Array.IndexOf(bytes, (byte)'<', i);
            if (lt < 0) return SvgBudgetLimit.None;
            i = lt + 1;

            // The generic "!" case must come last. Comments and CDATA may contain '>' and would
            // otherwise end at the first one, letting their contents be scanned as tags.
            if (StartsWith(bytes, i, "!--")) { i = SkipPast(bytes, i + 3, "-->"); continue; }
            if (StartsWith(bytes, i, "![CDATA[")) { i = SkipPast(bytes, i + 8, "]]>"); continue; }
            if (StartsWith(bytes, i, "?")) { i = SkipPast(bytes, i + 1, "?>"); continue; }
            if (StartsWith(bytes, i, "!")) { i = SkipPast(bytes, i + 1, ">"); continue; }

            int nameStart = i;
            while (i < bytes.Length && !IsXmlSpace(bytes[i]) && bytes[i] != (byte)'>' && bytes[i] != (byte)'/')
                i++;
            // Closing tags start with '/', which leaves the name empty, so only start and
            // empty-element tags count toward MaxElements.
            if (i > nameStart && ++elements > MaxElements)
                return SvgBudgetLimit.ElementCount;

            // Walk attributes up to the tag end. Attribute values legally contain '>' (e.g. points="0>0").
            while (i < bytes.Length)
            {
                while (i < bytes.Length && (IsXmlSpace(bytes[i]) || bytes[i] == (byte)'/')) i++;
                if (i >= bytes.Length || bytes[i] == (byte)'>') { i++; break; }

                int nameFrom = i;
                while (i < bytes.Length && !IsXmlSpace(bytes[i]) && bytes[i] != (byte)'=' && bytes[i] != (byte)'>' && bytes[i] != (byte)'/')
                    i++;
                // Names are compared case-sensitively, so only lowercase "d" and "points" are
                // summed.
                int nameLen = i - nameFrom;
                // 1 = "d" (path data); 6 = "points" (polygon/polyline). Both tag-name agnostic.
                bool isGeometry = (nameLen == 1 && bytes[nameFrom] == (byte)'d') || (nameLen == 6 && MatchesAscii(bytes, nameFrom, "points"));

                while (i < bytes.Length && IsXmlSpace(bytes[i])) i++;
                // Attributes without '=' or with unquoted values add nothing. The next pass of the
                // loop reads the unquoted text as a name, so i still advances.
                if (i < bytes.Length && bytes[i] == (byte)'=')
                {
                    i++;
                    while (i < bytes.Length && IsXmlSpace(bytes[i])) i++;
                    if (i < bytes.Length && (bytes[i] == (byte)'"' || bytes[i] == (byte)'\''))
                    {
                        int valueStart = i + 1;
                        // The closing quote must match the opening one, so a double-quoted value
                        // may contain single quotes. An unclosed value runs to the end of the file
                        // and is counted in full.
                        int valueEnd = Array.IndexOf(bytes, bytes[i], valueStart);
                        if (valueEnd < 0) valueEnd = bytes.Length;
                        if (isGeometry)
                        {
                            geometryChars += valueEnd - valueStart;
                            if (geometryChars > MaxAttributeChars)
                                return SvgBudgetLimit.AttributeChars;
                        }
                        i = valueEnd + 1;
                    }
                }
            }
        }

        return SvgBudgetLimit.None;
    }

    // XML 1.0 forbids raw NUL bytes and non-UTF-8 encodings are not supported. UTF-16 and UTF-32 BE are
    // detected by their BOM; everything else by a NUL within the first bytes (which also catches
    // BOM-less UTF-16/UTF-32).
    internal static bool IsUnsupportedEncoding(byte[] bytes)
    {
        // FF FE also covers the UTF-32 LE BOM, which begins with the same two bytes. Empty input
        // passes, because the NUL search then covers zero bytes.
        if (bytes.Length >= 2 &&
            ((bytes[0] == 0xFF && bytes[1] == 0xFE) || (bytes[0] == 0xFE && bytes[1] == 0xFF)))
        {
            return true;
        }
        if (bytes.Length >= 4 && bytes[0] == 0x00 && bytes[1] == 0x00 && bytes[2] == 0xFE && bytes[3] == 0xFF)
            return true; // UTF-32 BE BOM
        // Only the first eight bytes are searched, so a NUL later in the file is not rejected
        // here.
        return Array.IndexOf(bytes, (byte)0, 0, Math.Min(bytes.Length, 8)) >= 0;
    }

    // Decode-path gate: rejects unsupported encodings, strips the DOCTYPE declaration, then rejects
    // files whose DOCTYPE could not be stripped and files past any budget.
    internal static bool TryPrepareSvgForDecode(byte[] bytes, out byte[] sanitized, out string rejection)
    {
        // On the encoding rejection path this is the unmodified input. It is meaningful only when
        // the method returns true.
        sanitized = bytes;
        if (IsUnsupportedEncoding(bytes))
        {
            rejection = "non-UTF-8 encoding (UTF-16/UTF-32) is unsupported";
            return false;
        }

        // Stripping comes before the budget scan. The scan ends a "<!" declaration at its first
        // '>', which inside an internal subset could come early and expose the rest as tags.
        sanitized = StripDoctype(bytes);
        // Only the first DOCTYPE is removed, so an unclosed declaration or a second one is still
        // found here. The search is case-insensitive, as in StripDoctype.
        if (IndexOfAsciiCi(sanitized, 0, "<!DOCTYPE") >= 0)
        {
            rejection = "DOCTYPE could not be stripped";
            return false;
        }

        switch (FindExceededLimit(sanitized))
        {
            case SvgBudgetLimit.AttributeChars:
                rejection = $"geometry attributes exceed {MaxAttributeChars} characters";
                return false;
            case SvgBudgetLimit.ElementCount:
                rejection = $"element count exceeds {MaxElements}";
                return false;
            default:
                rejection = string.Empty;
                return true;
        }
    }

    // Removes the first <!DOCTYPE ...> declaration, including an internal subset in brackets.
    // Returns the input unchanged when there is no declaration, empty input, or the declaration never
    // closes — in the last case the subsequent DOCTYPE re-scan rejects the file.
    internal static byte[] StripDoctype(byte[] bytes)
    {
        // Null input yields an empty array, so callers never receive null.
        if (bytes == null || bytes.Length == 0)
        {
            return bytes ?? Array.Empty<byte>();
        }

        int start = IndexOfAsciiCi(bytes, 0, "<!DOCTYPE");
        if (start < 0)
        {
            return bytes;
        }

        int cursor = start + "<!DOCTYPE".Length;
        int closing = IndexOfByte(bytes, cursor, (byte)'>');
        if (closing < 0)
        {
            return bytes;
        }

        // A '[' opens an internal subset only if it appears before the first '>'. Any '>' inside
        // the subset is then passed over by searching for ']' first.
        int subsetOpen = IndexOfByteInRange(bytes, cursor, closing, (byte)'[');
        int endInclusive;
        if (subsetOpen < 0)
        {
            endInclusive = closing;
        }
        else
        {
            int subsetClose = IndexOfByte(bytes, subsetOpen + 1, (byte)']');
            if (subsetClose < 0)
            {
                return bytes;
            }

            endInclusive = IndexOfByte(bytes, subsetClose + 1, (byte)'>');
            if (endInclusive < 0)
            {
                return bytes;
            }
        }

        // For example, a 100-byte file with the declaration at 10 through 39 yields 70 bytes: 10
        // before it and 60 after.
        byte[] sanitized = new byte[bytes.Length - (endInclusive - start + 1)];
        Buffer.BlockCopy(bytes, 0, sanitized, 0, start);
        Buffer.BlockCopy(bytes, endInclusive + 1, sanitized, start, bytes.Length - endInclusive - 1);
        return sanitized;
    }

    private static int IndexOfByte(byte[] haystack, int start, byte needle)
    {
        for (int i = start; i < haystack.Length; i++)
        {
            if (haystack[i] == needle)
            {
                return i;
            }
        }

        return -1;
    }

    private static int IndexOfByteInRange(byte[] haystack, int start, int endExclusive, byte needle)
    {
        int stop = Math.Min(endExclusive, haystack.Length);
        for (int i = start; i < stop; i++)
        {
            if (haystack[i] == needle)
            {
                return i;
            }
        }

        return -1;
    }

    private static int IndexOfAsciiCi(byte[] haystack, int start, string asciiNeedle)
    {
        if (asciiNeedle.Length == 0)
        {
            return start;
        }

        // This is negative when the needle is longer than the haystack, so the loop never runs and
        // -1 is returned.
        int lastStart = haystack.Length - asciiNeedle.Length;
        for (int i = start; i <= lastStart; i++)
        {
            bool match = true;
            for (int j = 0; j < asciiNeedle.Length; j++)
            {
                byte hay = haystack[i + j];
                char needle = asciiNeedle[j];
                // Only ASCII A–Z are folded. Other bytes, including UTF-8 multi-byte sequences,
                // must match exactly.
                byte hayLower = hay is >= (byte)'A' and <= (byte)'Z' ? (byte)(hay + 32) : hay;
                char needleLower = needle is >= 'A' and <= 'Z' ? (char)(needle + 32) : needle;
                if (hayLower != (byte)needleLower)
                {
                    match = false;
                    break;
                }
            }

            if (match)
            {
                return i;
            }
        }

        return -1;
    }


    // ASCII-only bounded compare: tag/attribute names are ASCII and the bytes are only ever matched
    // against literals, so byte equality is exact and avoids Encoding.GetString allocations per name.
    private static bool StartsWith(byte[] bytes, int offset, string value)
        => MatchesAscii(bytes, offset, value);

    // Index just past the next occurrence of terminator at or after `from` (whole file if unterminated,
    // so an unclosed comment/CDATA cannot loop the scan).
    private static int SkipPast(byte[] bytes, int from, string terminator)
    {
        for (int i = from; i + terminator.Length <= bytes.Length; i++)
        {
            if (MatchesAscii(bytes, i, terminator))
                return i + terminator.Length;
        }
        return bytes.Length;
    }

    private static bool IsXmlSpace(byte b)
        => b == (byte)' ' || b == (byte)'\n' || b == (byte)'\r' || b == (byte)'\t';

    private static bool MatchesAscii(byte[] bytes, int offset, string value)
    {
        if (offset + value.Length > bytes.Length)
            return false;

        for (int i = 0; i < value.Length; i++)
        {
            if (bytes[offset + i] != (byte)value[i])
                return false;
        }

        return true;
    }

    internal enum SvgBudgetLimit
    {
        None,
        AttributeChars,
        ElementCount,
    }
}
