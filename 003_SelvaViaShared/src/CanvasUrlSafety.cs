using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace SelvaVia.Shared;

/// <summary>
/// Pure host guard for the Canvas navigation decision. It reports whether a raw host string
/// LITERALLY names an address the guard blocks: IPv4/IPv6 loopback, the unspecified address,
/// the RFC1918 ranges (10/8, 172.16/12, 192.168/16), link-local 169.254.0.0/16 (incl. the
/// cloud-metadata address), CGNAT 100.64.0.0/10, IPv6 link-local fe80::/10 and unique-local
/// fc00::/7, and IPv4-mapped IPv6 forms of these. It never resolves DNS, so a name that merely
/// resolves to one of these addresses is not caught here.
/// </summary>
public static partial class CanvasUrlSafety
{
    /// <summary>
    /// True when <paramref name="host"/> LITERALLY is loopback / the unspecified address /
    /// link-local / a private RFC1918 range / the CGNAT range / IPv6 unique-local.
    /// NEVER resolves DNS. Accepts a bracket-wrapped IPv6 host (<c>[::1]</c>) in addition to
    /// the bare form; a non-IP host name is not treated as blocked.
    /// </summary>
    public static bool IsPrivateOrLoopbackHost(string host)
    {
        // A null, empty or blank host is reported as not blocked rather than rejected.
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // Trimming first lets a padded " [::1] " still meet the bracket check below.
        host = host.Trim();
        // A URL string can carry a bracket-wrapped IPv6 literal (`[::1]`) that
        // `IPAddress.TryParse` rejects; parse the inner literal.
        if (host.Length >= 2 && host[0] == '[' && host[^1] == ']')
        {
            host = host[1..^1];
        }

        // The numeric IPv4 reading is tried before IPAddress.TryParse, and when it succeeds its
        // result alone decides.
        if (TryParseIPv4Numeric(host, out var numericV4))
        {
            return IsBlockedAddress(numericV4);
        }

        // Anything that is not an IP literal, such as a host name, ends here as not blocked.
        return IPAddress.TryParse(host, out var addr) && IsBlockedAddress(addr);
    }

    private static bool IsBlockedAddress(IPAddress addr)
    {
        if (addr.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // IPv4-mapped IPv6 (::ffff:7f00:1) must be cut down to its IPv4 form first or the
            // IPv4-range checks below read the mapped 16-byte array and misclassify it.
            if (addr.IsIPv4MappedToIPv6)
            {
                return IsBlockedAddress(addr.MapToIPv4());
            }

            if (IPAddress.IsLoopback(addr))
            {
                return true; // ::1
            }

            var b = addr.GetAddressBytes();
            if (b[0] == 0xfd || b[0] == 0xfc)
            {
                return true; // unique-local fc00::/7
            }

            // Only the top ten bits count: b[1] & 0xc0 == 0x80 holds for fe80 through febf but not
            // for fec0.
            if (b[0] == 0xfe && (b[1] & 0xc0) == 0x80)
            {
                return true; // link-local fe80::/10
            }

            if (addr.Equals(IPAddress.IPv6Any))
            {
                return true; // ::
            }

            return false;
        }

        // Any address family other than IPv4 or IPv6 is not blocked.
        if (addr.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var v4 = addr.GetAddressBytes();
        if (v4[0] == 0x00) return true;                                                  // 0.0.0.0/8 unspecified
        if (v4[0] == 0x7f) return true;                                                  // 127.0.0.0/8 loopback
        if (v4[0] == 0x0a) return true;                                                  // 10.0.0.0/8 RFC1918
        if (v4[0] == 0xac && v4[1] >= 0x10 && v4[1] <= 0x1f) return true;                // 172.16.0.0/12 RFC1918
        if (v4[0] == 0xc0 && v4[1] == 0xa8) return true;                                 // 192.168.0.0/16 RFC1918
        if (v4[0] == 0xa9 && v4[1] == 0xfe) return true;                                 // 169.254.0.0/16 link-local (incl. 169.254.169.254)
        if (v4[0] == 0x64 && v4[1] >= 0x40 && v4[1] <= 0x7f) return true;                // 100.64.0.0/10 CGNAT

        return false;
    }

    /// <summary>
    /// Parses one dot-part of a numeric IPv4 host: a <c>0x</c> prefix reads hexadecimal, a
    /// leading <c>0</c> reads octal (digits 0–7 only), anything else reads decimal.
    /// </summary>
    private static bool TryParseUIntPart(string part, out uint value)
    {
        value = 0;
        // An empty part, as between the dots of "1..2", fails the whole parse.
        if (part.Length == 0)
        {
            return false;
        }

        // A `0x` prefix marks a hexadecimal part; the prefix alone is not a number.
        if (part.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // uint.TryParse fails on values above 0xffffffff, so an oversized hex part is
            // rejected.
            return uint.TryParse(part.AsSpan(2), NumberStyles.HexNumber,
                                 CultureInfo.InvariantCulture, out value)
                   && part.Length > 2;
        }

        // Leading-zero ⇒ octal: TryParse(Integer) would instead treat it as decimal
        // ("0009" == 9). Only an all-0..7 leading-zero string is octal; otherwise the part
        // is rejected.
        if (part.Length > 1 && part[0] == '0')
        {
            uint octal = 0;
            foreach (var c in part)
            {
                // An 8 or 9 after the leading zero rejects the part instead of reading it as
                // decimal, so "09" fails.
                if (c < '0' || c > '7')
                {
                    return false;
                }

                // Each digit shifts in three bits, so "017" gives 1*8 + 7 = 15.
                octal = (octal << 3) + (uint)(c - '0');
            }

            value = octal;
            return true;
        }

        // A lone "0" has no following digit, so it reaches this decimal path and reads as 0.
        return uint.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}
