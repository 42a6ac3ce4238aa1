/*
 * Adds package-owned data folders to a request context's protected paths for recognized companion
 * packages. Non-framework, non-resource packages that map to a known data leaf are kept; local app
 * data is then validated as a fully qualified non-root path, each family name is checked, and
 * Roaming and Local folders under the package LocalCache are added. The result is deduplicated
 * case-insensitively, and any failure is rethrown as NotSupportedException.
 */
using SelvaVia.Shared.Mxc;

namespace EvdeVio.Services;

internal static class MxcCompanionPackagePaths
{
    internal static MxcRequestContext Capture(
        MxcRequestContext context,
        Func<IEnumerable<MxcCompanionPackage>> registeredPackages,
        Func<string> unredirectedLocalAppData)
    {
        try
        {
            var protectedPaths = context.ProtectedPaths.ToList();
            // Packages with no recognized name and publisher pair get a null leaf and are dropped
            // here.
            var packageOwnedPaths = registeredPackages()
                .Where(package => !package.IsFramework && !package.IsResourcePackage)
                .Select(package => (package, dataLeaf: DataLeaf(package)))
                .Where(candidate => candidate.dataLeaf is not null)
                .ToArray();
            // Local app data is requested only when at least one package matches.
            if (packageOwnedPaths.Length > 0)
            {
                var localAppData = unredirectedLocalAppData();
                if (string.IsNullOrWhiteSpace(localAppData)
                    || !Path.IsPathFullyQualified(localAppData))
                {
                    throw new InvalidOperationException(
                        "Windows did not supply an absolute local app data path.");
                }
                localAppData = Path.TrimEndingDirectorySeparator(Path.GetFullPath(localAppData));
                if (localAppData == Path.GetPathRoot(localAppData))
                {
                    throw new InvalidOperationException("Local app data cannot be a volume root.");
                }
                foreach (var (package, dataLeaf) in packageOwnedPaths)
                {
                    RequireFamilyName(package);
                    // For family F and leaf L this adds
                    // <localAppData>\Packages\F\LocalCache\Roaming\L and ...\LocalCache\Local\L.
                    var localCache = Path.Combine(
                        localAppData, "Packages", package.FamilyName, "LocalCache");
                    protectedPaths.Add(Path.Combine(localCache, "Roaming", dataLeaf!));
                    protectedPaths.Add(Path.Combine(localCache, "Local", dataLeaf!));
                }
            }
            // UserFolders is copied into a read-only array, and paths differing only in case
            // collapse to one entry.
            return context with
            {
                UserFolders = Array.AsReadOnly(context.UserFolders.ToArray()),
                ProtectedPaths = protectedPaths.Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()
                    .AsReadOnly()
            };
        }
        catch (Exception exception)
        {
            // Every failure, including ones raised inside the two getters, surfaces as
            // NotSupportedException with the cause kept as the inner exception.
            throw new NotSupportedException(
                "Companion package-state protection could not be resolved. " +
                "Check this Windows user's Companion registrations and local app data access, then retry.",
                exception);
        }
    }

    /// <summary>
    /// Only two fixed name and publisher pairs, compared case-insensitively, map to a data leaf
    /// folder; every other package returns null.
    /// </summary>
    private static string? DataLeaf(MxcCompanionPackage package)
    {
        if (string.Equals(package.Name, "WelbeVio.SelvaVia",
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(package.Publisher,
                "CN=00000000-0000-0000-0000-000000000000",
                StringComparison.OrdinalIgnoreCase))
        {
            return "EvdeVio";
        }
        if (string.Equals(package.Name, "WelbeVio.SelvaVia.Dev",
                StringComparison.OrdinalIgnoreCase)
            && string.Equals(package.Publisher, "CN=SelvaVia Local Development",
                StringComparison.OrdinalIgnoreCase))
        {
            return "EvdeVio-Dev";
        }
        return null;
    }

    private static void RequireFamilyName(MxcCompanionPackage package)
    {
        // For Name "A.B" the prefix is "A.B_", so the family name must be 17 characters long and
        // end in 13 ASCII letters or digits.
        var prefix = package.Name + "_";
        var familyName = package.FamilyName;
        if (familyName is null
            || !familyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            || familyName.Length != prefix.Length + 13
            || !familyName[prefix.Length..].All(char.IsAsciiLetterOrDigit))
        {
            throw new InvalidOperationException(
                "A registered Companion package family name is malformed.");
        }
    }
}

/// <summary>
/// The framework and resource flags default to false when not supplied.
/// </summary>
internal sealed record MxcCompanionPackage(
    string Name,
    string Publisher,
    string FamilyName,
    bool IsFramework = false,
    bool IsResourcePackage = false);
