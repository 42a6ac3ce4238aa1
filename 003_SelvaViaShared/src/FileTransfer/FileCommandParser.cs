/*
 * Turns a command name and its JSON argument object into a FileCommandRequest, checking each
 * argument's type and range and throwing FileCommandException on bad input. terminal.upload and
 * fs.listDir return early with only the fields they use. Other commands share one path that reads
 * each option only for the operations that accept it, filling defaults from FileLimits. The
 * String, Bool and Integer readers hold the shared rules for missing and mistyped values.
 */
using System.Globalization;
using System.Text.Json;

namespace SelvaVia.Shared.FileTransfer;

public static class FileCommandParser
{
    /// <summary>
    /// FileCapability publishes this list as its command set, so a new command needs an entry here
    /// and in the switch in Parse.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands =
        Array.AsReadOnly(new[] { "file.stat", "file.fetch", "dir.list", "dir.fetch", "file.write", "file.create", "fs.listDir", "terminal.upload" });

    public static FileCommandRequest Parse(string command, JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object) throw Invalid("Arguments must be an object.");
        var operation = command switch
        {
            "file.stat" => FileOperation.Stat,
            "file.fetch" => FileOperation.Fetch,
            "dir.list" => FileOperation.List,
            "dir.fetch" => FileOperation.Archive,
            "file.write" => FileOperation.Write,
            "file.create" => FileOperation.Create,
            "fs.listDir" => FileOperation.ListDirectories,
            "terminal.upload" => FileOperation.Upload,
            _ => throw Invalid("Unknown file command.")
        };
        // Upload content must be standard padded base64 of at most 16 MiB; path stays empty and
        // the name goes in the last field.
        if (operation == FileOperation.Upload)
        {
            var name = String(args, "name", true)!;
            if (name.Length is < 1 or > 255) throw Invalid("name must contain 1 to 255 characters.");
            var encoded = String(args, "contentBase64", true)!;
            StrictFileBase64.Inspect(encoded, FileLimits.UnaryBytes, true);
            return new FileCommandRequest(operation, "", false, false, null, null, null, FileLimits.DefaultUnaryBytes, false, FileLimits.DefaultPageEntries, 0, encoded, false, false, false, null, 0, name);
        }
        var path = String(args, "path", operation != FileOperation.ListDirectories) ?? "";
        if (operation == FileOperation.ListDirectories) return new FileCommandRequest(operation, path, false, false, null, null, null, FileLimits.DefaultUnaryBytes, false, FileLimits.DefaultPageEntries, 0, null, false, false, false, null, 0, null);
        var preflightOnly = Bool(args, "preflightOnly");
        FileBinding? binding = null;
        if (args.TryGetProperty("expectedBinding", out var bindingElement))
        {
            // A JSON null and malformed JSON both give the same Invalid binding error; Validate
            // then applies the per-kind field rules.
            try { binding = bindingElement.Deserialize<FileBinding>(FileJson.Options) ?? throw Invalid("Invalid binding."); }
            catch (JsonException) { throw Invalid("Invalid binding."); }
            binding.Validate();
        }
        var transport = operation == FileOperation.Fetch ? String(args, "transport") : null;
        if (transport is not null and not "binary") throw Invalid("transport must be binary.");
        var binary = transport == "binary";
        long maximum = FileLimits.DefaultUnaryBytes;
        if (operation is FileOperation.Fetch or FileOperation.Archive)
        {
            // Binary fetches must give maxBytes. Unary fetches and archives default to 8 MiB and
            // are clamped to 16 MiB, so maxBytes 50000000 becomes 16777216.
            maximum = Integer(args, "maxBytes", binary ? null : FileLimits.DefaultUnaryBytes, 1);
            if (!binary) maximum = Math.Min(maximum, FileLimits.UnaryBytes);
        }
        long createSize = operation == FileOperation.Create ? Integer(args, "sizeBytes", null) : 0;
        if (operation == FileOperation.Create)
        {
            // Create has a 50 MiB default and no cap below SafeInteger; sizeBytes of 60 MiB with
            // no maxBytes fails, since 62914560 > 52428800.
            maximum = Integer(args, "maxBytes", FileLimits.DefaultCreateBytes);
            if (createSize > maximum) throw Invalid("sizeBytes exceeds maxBytes.");
        }
        // Optional for write and required for create; lowercased to match the lowercase hex of
        // StrictFileBase64.Sha256.
        string? digest = operation is FileOperation.Write or FileOperation.Create ? String(args, "expectedSha256", operation == FileOperation.Create) : null;
        if (digest is not null)
        {
            if (digest.Length != 64 || !digest.All(Uri.IsHexDigit)) throw Invalid("expectedSha256 must contain 64 hexadecimal digits.");
            digest = digest.ToLowerInvariant();
        }
        var encodedContent = operation == FileOperation.Write ? String(args, "contentBase64", true) : null;
        // Checked for structure and size only, not decoded; unpadded and URL-safe forms are
        // allowed here.
        if (encodedContent is not null) StrictFileBase64.Inspect(encodedContent, FileLimits.UnaryBytes, false);
        var pageSize = operation == FileOperation.List ? (int)Math.Min(Integer(args, "maxEntries", FileLimits.DefaultPageEntries, 1), FileLimits.TreeEntries) : FileLimits.DefaultPageEntries;
        var pageToken = operation == FileOperation.List ? String(args, "pageToken") : null;  // Non-canonical tokens restart from the beginning.
        // A token of 200 gives offset 200, while an empty string, -5, +5 or a 20-digit value that
        // overflows long all give 0.
        var offset = pageToken is not null && pageToken.Length > 0 && pageToken.All(char.IsAsciiDigit) && long.TryParse(pageToken, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedOffset) && parsedOffset <= FileLimits.SafeInteger
            ? parsedOffset
            : 0;
        // Flags are read only for the operations named beside them, so a mistyped overwrite sent
        // to another command is ignored rather than rejected.
        return new FileCommandRequest(
            operation,
            path,
            preflightOnly,
            Bool(args, "followSymlinks"),
            String(args, "expectedCanonicalPath"),
            binding,
            operation == FileOperation.Fetch ? String(args, "rootPath") : null,
            maximum,
            binary,
            pageSize,
            offset,
            encodedContent,
            operation == FileOperation.Write && Bool(args, "overwrite"),
            operation is FileOperation.Write or FileOperation.Create && Bool(args, "createParents"),
            operation == FileOperation.Write && Bool(args, "rejectHardlinks"),
            digest,
            createSize,
            null);
    }

    private static FileCommandException Invalid(string message) => new("INVALID_PARAMS", message, false);

    private static string? String(JsonElement args, string name, bool required = false)
    {
        // A present non-string value, JSON null included, is an error even for optional arguments.
        if (!args.TryGetProperty(name, out var value)) return required ? throw Invalid($"{name} is required.") : null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : throw Invalid($"{name} must be a string.");
    }

    private static bool Bool(JsonElement args, string name)
    {
        if (!args.TryGetProperty(name, out var value)) return false;
        return value.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => throw Invalid($"{name} must be boolean.") };
    }

    private static long Integer(JsonElement args, string name, long? fallback, long minimum = 0)
    {
        if (!args.TryGetProperty(name, out var value))
            return fallback ?? throw Invalid($"{name} is required.");
        // Fractions and values beyond Int64 fail TryGetInt64, and the SafeInteger ceiling keeps
        // every accepted value exact in a double.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var integer) ||
            integer < minimum || integer > FileLimits.SafeInteger)
            throw Invalid($"{name} must be a safe integer of at least {minimum}.");
        return integer;
    }
}
