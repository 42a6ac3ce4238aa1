/*
 * Treats the current internet connection as metered unless it exists, is unrestricted, is not
 * roaming and is within its data limit.
 */
using Windows.Networking.Connectivity;

namespace EvdeVio.Services;

/// <summary>Platform adapter that reports whether prefetch should avoid the current connection.</summary>
internal static class KokoroPrefetchNetwork
{
    public static bool IsMeteredConnection()
    {
        var profile = NetworkInformation.GetInternetConnectionProfile();
        if (profile == null)
        {
            // Having no internet profile counts as metered, so prefetch is skipped while offline.
            return true;
        }

        var cost = profile.GetConnectionCost();
        return cost.NetworkCostType != NetworkCostType.Unrestricted ||
               cost.Roaming ||
               cost.OverDataLimit;
    }
}
