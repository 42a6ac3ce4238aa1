/*
 * Validates account identity inputs: profile names are trimmed and rejected when empty, over 256
 * characters or holding control characters, and photos are sniffed as PNG or JPEG from header
 * bytes alone. TryReadHeader yields the mime type and pixel dimensions. CheckSource maps a length
 * plus those dimensions to a status. TryCreateDraft adds encoded-size and base64-length limits
 * before wrapping the bytes with their mime type. AccountIdentityResult carries the name and photo
 * outcomes side by side.
 */
using System;
using System.Buffers.Binary;
namespace EvdeVio.Services;

internal sealed record AccountPhotoDraft(byte[] Bytes, string Mime);

internal sealed record AccountIdentityResult(
    AccountFieldStatus NameStatus, string? DisplayName,
    AccountFieldStatus PhotoStatus, AccountPhotoDraft? Photo)
{
    /// <summary>
    /// Uses one status for both fields and leaves the name and photo null.
    /// </summary>
    public static AccountIdentityResult Unavailable(AccountFieldStatus status) =>
        new(status, null, status, null);
}

// Pure Unicode-safe profile-name policy.
internal static class ProfileNamePolicy
{
    public const int MaxLength = 256;

    public static bool TryNormalize(string? raw, out string name)
    {
        name = "";
        var t = raw?.Trim();
        // Length counts UTF-16 code units after trimming, so a 256-unit name passes and a 257-unit
        // name fails.
        if (string.IsNullOrEmpty(t) || t.Length > MaxLength) return false;
        foreach (var ch in t)
            if (char.IsControl(ch)) return false; // ZWSP and bidi marks are NOT controls: kept.
        name = t;
        return true;
    }
}

// ── PNG / JPEG baseline header sniff + draft validation ─────────
internal static class AccountPhotoPolicy
{
    public const int MaxSourceBytes = 2 * 1024 * 1024;
    public const int MaxSourceDimension = 1024;
    public const int OutputEdge = 208;
    public const int MaxEncodedBytes = 512 * 1024;
    public const int MaxBase64Length = 700_000;
    public const string Png = "image/png";
    public const string Jpeg = "image/jpeg";

    /// <summary>
    /// Rounds up to whole 4-character groups: 524288 bytes gives 174763 × 4 = 699052, which is
    /// under MaxBase64Length; checked throws on overflow.
    /// </summary>
    public static int Base64Length(int byteCount) => checked((byteCount + 2) / 3 * 4);

    // READ ONLY the header (dims + type); no pixel decode, never hangs on
    // truncated JPEG streams.
    public static bool TryReadHeader(ReadOnlySpan<byte> data, out string mime,
                                     out int width, out int height)
    {
        mime = ""; width = height = 0;
        ReadOnlySpan<byte> png = [137, 80, 78, 71, 13, 10, 26, 10];
        // The 24 bytes cover the signature, chunk length, IHDR tag, width and height.
        if (data.Length >= 24 && data[..8].SequenceEqual(png)
            && data[12] == 'I' && data[13] == 'H' && data[14] == 'D' && data[15] == 'R')
        {
            mime = Png;
            // Clamping keeps huge values positive, so CheckSource rejects them as too large.
            width = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(data[16..]),
                                  (uint)int.MaxValue);
            height = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(data[20..]),
                                   (uint)int.MaxValue);
            return true;
        }
        if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
        {
            int i = 2;
            // Each segment needs a marker pair and a length; running out of data before a frame
            // header returns false.
            while (i + 4 <= data.Length)
            {
                if (data[i] != 0xFF) return false;
                byte marker = data[i + 1];
                if (marker == 0xFF) { i++; continue; }   // fill byte
                // RSTn, SOI and TEM markers carry no length field.
                if (marker is >= 0xD0 and <= 0xD7 or 0xD8 or 0x01) { i += 2; continue; }
                ushort segLen = BinaryPrimitives.ReadUInt16BigEndian(data[(i + 2)..]);
                if (segLen < 2) return false;
                // C4, C8 and CC fall in the SOF range but are not frame headers.
                bool sof = marker is >= 0xC0 and <= 0xCF
                           && marker is not (0xC4 or 0xC8 or 0xCC);
                if (sof)
                {
                    // Nine bytes reach the marker, length, precision, height and width.
                    if (i + 9 > data.Length) return false;
                    mime = Jpeg;
                    height = BinaryPrimitives.ReadUInt16BigEndian(data[(i + 5)..]);
                    width = BinaryPrimitives.ReadUInt16BigEndian(data[(i + 7)..]);
                    return true;
                }
                // segLen includes its own two bytes: segLen 16 at i=2 moves i to 20.
                i += 2 + segLen;
            }
        }
        return false;
    }

    public static AccountFieldStatus CheckSource(long length, ReadOnlySpan<byte> data)
    {
        if (length <= 0) return AccountFieldStatus.Empty;
        if (length > MaxSourceBytes) return AccountFieldStatus.TooLarge;
        if (!TryReadHeader(data, out _, out var w, out var h)) return AccountFieldStatus.Unsupported;
        // PNG/JPEG header dims allow extreme decode allocations even from a
        // small file.
        if (w is <= 0 or > MaxSourceDimension || h is <= 0 or > MaxSourceDimension)
            return AccountFieldStatus.TooLarge;
        return AccountFieldStatus.Available;
    }

    public static bool TryCreateDraft(byte[] bytes, out AccountPhotoDraft? draft)
    {
        draft = null;
        if (bytes.Length > MaxEncodedBytes || bytes.Length == 0) return false;
        if (Base64Length(bytes.Length) > MaxBase64Length) return false;
        if (CheckSource(bytes.Length, bytes) != AccountFieldStatus.Available) return false;
        // Read again because CheckSource discards the mime type.
        if (!TryReadHeader(bytes, out var mime, out _, out _)) return false;
        draft = new AccountPhotoDraft(bytes, mime);
        return true;
    }
}
