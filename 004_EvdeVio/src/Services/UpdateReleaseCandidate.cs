namespace EvdeVio.Services;

/// <summary>A release of the app newer than the running one, with its release notes.</summary>
internal sealed record UpdateReleaseCandidate(string Tag, string Notes);

internal static class UpdateReleasePolicy
{
    /// <summary>No release is unverified; release notes that speak of security mark a security release.</summary>
    public static ReleaseSecurityClassification Classify(UpdateReleaseCandidate? release) => release switch
    {
        null => ReleaseSecurityClassification.Unverified,
        _ when release.Notes.Contains("security", StringComparison.OrdinalIgnoreCase) => ReleaseSecurityClassification.Security,
        _ => ReleaseSecurityClassification.Ordinary,
    };
}
