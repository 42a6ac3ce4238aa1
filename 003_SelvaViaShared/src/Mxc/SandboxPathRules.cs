/*
 * Decides which folder rule applies to a path: among the rule roots that contain it, the longest
 * one wins.
 */
namespace SelvaVia.Shared.Mxc;

public static class SandboxPathRules
{
    /// <summary>
    /// Windows paths compare case-insensitively, and paths on other platforms compare exactly.
    /// </summary>
    private static StringComparison Comparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static string Normalize(string path)
    {
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path))
            throw new NotSupportedException("Sandbox paths must be fully qualified.");
        return MxcFolderAdmission.NormalizeIdentity(path);
    }

    public static bool Within(string path, string root)
    {
        // Matches only on a separator boundary: under root C:\A, C:\A\B matches and C:\AB does
        // not, while root C:\A\ also matches C:\A\B.
        if (path.Length < root.Length || !path.StartsWith(root, Comparison)) return false;
        if (path.Length == root.Length) return true;
        return root.EndsWith(Path.DirectorySeparatorChar) || root.EndsWith(Path.AltDirectorySeparatorChar) ||
            path[root.Length] == Path.DirectorySeparatorChar || path[root.Length] == Path.AltDirectorySeparatorChar;
    }

    public static T? Effective<T>(string path, IEnumerable<(string Path, T Value)> rules) where T : struct
    {
        var target = Normalize(path);
        T? result = null;
        var length = -1;
        foreach (var (rulePath, value) in rules)
        {
            // Relative or empty rule paths are skipped, while a relative target makes Normalize
            // throw.
            if (string.IsNullOrEmpty(rulePath) || !Path.IsPathFullyQualified(rulePath)) continue;
            var root = Normalize(rulePath);
            // Equal-length roots let the later rule win; with C:\A set to ReadOnly and C:\A\B set
            // to ReadWrite, C:\A\B\x resolves to ReadWrite.
            if (!Within(target, root) || root.Length < length) continue;
            length = root.Length;
            result = value;
        }
        return result;
    }
}
