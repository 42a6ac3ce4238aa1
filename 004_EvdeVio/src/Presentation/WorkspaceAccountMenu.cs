/*
 * Turns gateway records, connection state, server version and update info into an immutable menu
 * model. Project finds the active gateway by id and takes the status label and accent from
 * ConnectionStatusPresenter. It then builds a gateway list whose names and hosts come from
 * GatewayName and GatewayHost. The helpers are public, so callers can apply the same naming, host
 * and retry rules outside the menu.
 */
using SelvaVia.Connection;
using SelvaVia.Shared;
using EvdeVio.Services;

namespace EvdeVio.Presentation;

/// <summary>Pure projection for the global account/sync menu.</summary>
internal static class WorkspaceAccountMenu
{
    public const string PairDeviceDashboardPath = "nodes";
    public const string ProfileDashboardPath = "profile";
    public const string GatewaySettingsDashboardPath = "config";

    public static WorkspaceAccountMenuModel Project(WorkspaceAccountMenuInput input)
    {
        // An ActiveGatewayId that matches no gateway leaves active null, which blanks the active
        // name and forces ShowRetry false.
        var active = input.Gateways.FirstOrDefault(gateway => gateway.Id == input.ActiveGatewayId);
        var (label, accent) = ConnectionStatusPresenter.Pill(input.OverallState, input.Status);
        // The version appears only while the operator is connected; " v1.2.3 " becomes "1.2.3",
        // and TrimStart removes every leading v or V.
        var version = input.OperatorConnected && !string.IsNullOrWhiteSpace(input.ServerVersion)
            ? input.ServerVersion.Trim().TrimStart('v', 'V')
            : null;
        // Sorting descending on a bool puts the active gateway (true) first, then the rest by
        // display name, ignoring case in the current culture; every gateway whose Id equals the
        // active one is marked active.
        var gateways = input.Gateways
            .OrderByDescending(gateway => gateway.Id == active?.Id)
            .ThenBy(GatewayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(gateway => new WorkspaceAccountMenuGateway(
                gateway.Id, GatewayName(gateway), GatewayHost(gateway), gateway.Id == active?.Id))
            .ToArray();
        // Missing update info counts as no update; an available update points SettingsTarget at
        // Updates instead of Activity.
        var update = input.Update?.IsUpdateAvailable ?? false;
        return new WorkspaceAccountMenuModel(
            active is null ? null : GatewayName(active),
            label,
            accent,
            version,
            input.OperatorConnected,
            active is not null && NeedsRetry(input.OverallState, input.Status),
            gateways,
            update,
            update ? CompanionPageId.Updates : CompanionPageId.Activity);
    }

    /// <summary>
    /// Retry is offered whenever the connection is neither live nor pending.
    /// </summary>
    public static bool NeedsRetry(OverallConnectionState? overall, ConnectionStatus status)
        => !ConnectionStatusPresenter.IsLiveOrPending(overall, status);

    public static string? ProfileDetail(string label, string? email)
    {
        return !string.IsNullOrWhiteSpace(email) && !string.Equals(label.Trim(), email.Trim(), StringComparison.OrdinalIgnoreCase)
            ? email
            : null;
    }

    public static string GatewayName(GatewayRecord gateway)
    {
        // A blank friendly name falls back to the host form of the Url.
        return string.IsNullOrWhiteSpace(gateway.FriendlyName) ? GatewayHost(gateway) : gateway.FriendlyName.Trim();
    }

    public static string GatewayHost(GatewayRecord gateway)
    {
        // A Url that is not absolute or has no host is returned as is.
        if (!Uri.TryCreate(gateway.Url, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host)) return gateway.Url;
        // The default port is left out: an https Url on port 443 gives just the host, while port
        // 8443 gives "host:8443".
        return uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
    }
}

/// <summary>Inputs for the account menu.</summary>
internal sealed record WorkspaceAccountMenuInput(
    IReadOnlyList<GatewayRecord> Gateways,
    string? ActiveGatewayId,
    OverallConnectionState? OverallState,
    ConnectionStatus Status,
    string? ServerVersion,
    UpdateCommandCenterInfo? Update,
    bool OperatorConnected)
{
    /// <summary>Operator-live check; without a snapshot it falls back to <c>Status == Connected</c>.</summary>
    public static bool IsOperatorConnected(GatewayConnectionSnapshot? snapshot, ConnectionStatus status)
        => snapshot is not null ? ConnectionStatusPresenter.IsOperatorChannelLive(snapshot) : status == ConnectionStatus.Connected;
}

internal sealed record WorkspaceAccountMenuModel(
    string? ActiveGatewayName,
    string StatusLabelKey,
    ConnectionStatusAccent StatusAccent,
    string? ServerVersion,
    bool OperatorConnected,
    bool ShowRetry,
    IReadOnlyList<WorkspaceAccountMenuGateway> Gateways,
    bool UpdateAvailable,
    CompanionPageId SettingsTarget);

internal sealed record WorkspaceAccountMenuGateway(string Id, string Name, string Host, bool IsActive);
