/*
 * Accepts only an existing record with no SSH tunnel that names a managed distro or native package
 * family.
 */
using SelvaVia.Connection;

namespace EvdeVio.Services;

internal static class ProfileCompletionEligibility
{
    public static bool IsEligible(GatewayRecord? record) =>
        record is not null &&
        record.SshTunnel is null &&
        (!string.IsNullOrWhiteSpace(record.SetupManagedDistroName) ||
            !string.IsNullOrWhiteSpace(record.NativePackageFamilyName));
}
