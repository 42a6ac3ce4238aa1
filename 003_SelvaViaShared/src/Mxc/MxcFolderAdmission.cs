namespace SelvaVia.Shared.Mxc;

public static class MxcFolderAdmission
{
    public sealed record Metadata(FileAttributes Attributes);

    public static Metadata? ReadMetadata(string path)
    {
        try { return new Metadata(File.GetAttributes(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The path and every ancestor up to its root must be free of links, junctions and other
    /// reparse points. Missing entries pass here; callers check that their own target exists.
    /// </summary>
    public static void Validate(string path, Func<string, Metadata?> readMetadata)
    {
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
            throw new NotSupportedException("Sandbox folders must be local absolute paths.");
        for (var current = NormalizeIdentity(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (readMetadata(current) is { } metadata && (metadata.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new NotSupportedException("Sandbox folders cannot pass through links or junctions.");
        }
    }

    public static string NormalizeIdentity(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
