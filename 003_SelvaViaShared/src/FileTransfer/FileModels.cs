/*
 * Gathers the file transfer limits, the coded exception, the path binding record and a strict
 * base64 checker. StrictFileBase64.Inspect validates structure and computes the decoded size
 * without allocating. Decode runs that check before converting, so only canonical base64 within 16
 * MiB reaches Convert.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SelvaVia.Shared.FileTransfer;

public static class FileLimits
{
    public const int MessageBytes = 1024 * 1024;
    public const int DefaultUnaryBytes = 8 * 1024 * 1024;
    public const int UnaryBytes = 16 * 1024 * 1024;
    public const long DefaultCreateBytes = 50L * 1024 * 1024;
    public const long MaximumTransferBytes = 1024L * 1024 * 1024;
    public const int DefaultPageEntries = 200;
    public const int TreeEntries = 5000;
    public const int TreeDepth = 128;
    public const int ArchivePathBytes = 32_000;
    public const int DirectoryInventoryEntries = 100_000;
    public const int ExpandedArchiveBytes = 64 * 1024 * 1024;
    public const int MetadataBytes = 2 * 1024 * 1024;
    public const int RequestBytes = 24_466_776;
    public const int ResultBytes = 24_466_776;
    /// <summary>
    /// 2^53 − 1, the largest integer a double holds exactly.
    /// </summary>
    public const long SafeInteger = 9_007_199_254_740_991;
    public const int OperationTimeoutMs = 60_000;
    public const int TransferTimeoutMs = 10 * 60_000;
    public const int RetainedDirectories = 64;
    public const long RetainedBytes = 256L * 1024 * 1024;
    public const int RetainedRoots = 16;
    public static readonly TimeSpan Retention = TimeSpan.FromHours(24);
    public static readonly TimeSpan RetentionRetry = TimeSpan.FromMinutes(5);
}

public sealed class FileCommandException(string code, string message, bool invalidRequest = false) : NodeCommandException(message)
{
    public string Code { get; } = code;
    public bool InvalidRequest { get; } = invalidRequest;
}

public sealed record FileBinding(string Kind, string? Device = null, string? Inode = null, string? AnchorPath = null, string? AnchorDevice = null, string? AnchorInode = null, string? TargetDevice = null, string? TargetInode = null)
{
    /// <summary>
    /// existing needs Device and Inode with all other fields null. write needs all three anchor
    /// fields, null Device and Inode, and both target fields or neither, so TargetDevice without
    /// TargetInode is rejected.
    /// </summary>
    public void Validate()
    {
        bool Present(string? value) => !string.IsNullOrEmpty(value);
        var valid = Kind == "existing" && Present(Device) && Present(Inode) && AnchorPath is null && AnchorDevice is null && AnchorInode is null && TargetDevice is null && TargetInode is null
            || Kind == "write" && Present(AnchorPath) && Present(AnchorDevice) && Present(AnchorInode) && Device is null && Inode is null && ((TargetDevice is null && TargetInode is null) || (Present(TargetDevice) && Present(TargetInode)));
        if (!valid) throw new FileCommandException("INVALID_PARAMS", "Invalid path binding.", false);
    }
}

public static class StrictFileBase64
{
    /// <summary>
    /// Validates canonical RFC 4648 quantum structure and returns the decoded size without materializing bytes.
    /// </summary>
    public static int Inspect(string value, int maximumBytes, bool standardPadded)
    {
        // This is the longest encoding of maximumBytes bytes, 22369624 characters for 16 MiB, so
        // oversized input fails before scanning.
        if ((long)value.Length > (maximumBytes + 2L) / 3L * 4L)
            throw new FileCommandException("FILE_TOO_LARGE", "Decoded content exceeds the byte limit.");

        int length = value.Length;
        while (length > 0 && value[length - 1] is '=') length--;
        int padding = value.Length - length;
        int remainder = length % 4;
        // One = needs 3 leftover characters, two need 2, and a remainder of 1 is never valid.
        if (padding > 2 || remainder is 1 || padding == 1 && remainder != 3 || padding == 2 && remainder != 2 || standardPadded && value.Length % 4 != 0)
            throw Invalid();

        for (int index = 0; index < length; index++)
        {
            if (Digit(value[index], standardPadded) < 0) throw Invalid();
        }

        // With remainder 2 the last digit has four unused low bits, and with remainder 3 it has
        // two, so QQ passes but QR, whose last digit is 17, fails.
        if (length > 0)
        {
            // RFC 4648 requires padding bits in the final quantum to be zero.
            if ((remainder == 2 && ((Digit(value[length - 1], standardPadded) & 0x0F) != 0)) ||
                (remainder == 3 && ((Digit(value[length - 1], standardPadded) & 0x03) != 0)))
                throw Invalid();
        }

        // Each unpadded character is 6 bits, so 2, 3 and 4 characters give 1, 2 and 3 bytes; this
        // catches input the length bound let through, such as QUI against a limit of 1.
        int decoded = checked((int)((long)length * 3 / 4));
        if (decoded > maximumBytes)
            throw new FileCommandException("FILE_TOO_LARGE", "Decoded content exceeds the byte limit.");
        return decoded;
    }

    public static byte[] Decode(string value, bool standardPadded = false)
    {
        // The limit here is always 16 MiB; after the check, URL-safe characters are mapped back
        // and padding restored for Convert.FromBase64String.
        Inspect(value, FileLimits.UnaryBytes, standardPadded);
        var normalized = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(normalized.PadRight((normalized.Length + 3) / 4 * 4, '='));
    }

    public static string Sha256(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    private static FileCommandException Invalid() => new("INVALID_BASE64", "Content must use canonical base64.");
    /// <summary>
    /// Returns the 6-bit value or -1; - and _ map to 62 and 63 only in the URL-safe form.
    /// </summary>
    private static int Digit(char c, bool standard) => c switch
    {
        >= 'A' and <= 'Z' => c - 'A',
        >= 'a' and <= 'z' => c - 'a' + 26,
        >= '0' and <= '9' => c - '0' + 52,
        '+' => 62,
        '/' => 63,
        '-' when !standard => 62,
        '_' when !standard => 63,
        _ => -1
    };
}
