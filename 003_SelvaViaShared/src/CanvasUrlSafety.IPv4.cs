using System.Net;

namespace SelvaVia.Shared;

public static partial class CanvasUrlSafety
{
    /// <summary>
    /// Reads a host the way browsers read a numeric IPv4 host: one to four dot-parts, each decimal,
    /// octal or hex, with one trailing dot allowed. Every part but the last is one byte; the last
    /// fills the remaining bytes, so "127.1" is 127.0.0.1 and "2130706433" and "0x7f000001" are
    /// too. Any non-numeric part means the host is not a numeric IPv4 address.
    /// </summary>
    private static bool TryParseIPv4Numeric(string host, out IPAddress address)
    {
        address = IPAddress.None;
        var parts = host.Split('.');
        if (parts.Length > 1 && parts[^1].Length == 0)
        {
            parts = parts[..^1];
        }

        if (parts.Length > 4)
        {
            return false;
        }

        var values = new uint[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!TryParseUIntPart(parts[i], out values[i]) || (i < parts.Length - 1 && values[i] > 255))
            {
                return false;
            }
        }

        // The last part must fit the bytes left after the leading parts: 32 bits alone, 24 after
        // one part, 16 after two, 8 after three.
        var lastBits = 8 * (5 - parts.Length);
        if (parts.Length > 1 && values[^1] >= 1UL << lastBits)
        {
            return false;
        }

        ulong number = values[^1];
        for (var i = 0; i < parts.Length - 1; i++)
        {
            number |= (ulong)values[i] << (8 * (3 - i));
        }

        address = new IPAddress(new[] { (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number });
        return true;
    }
}
