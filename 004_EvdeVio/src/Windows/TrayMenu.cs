using SelvaVia.Shared;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using EvdeVio.Services;

namespace EvdeVio.Windows;

/// <summary>The tray menu's rows; an action is a navigation tag, "web-dashboard" or "exit".</summary>
internal static class TrayMenu
{
    public const string WebDashboardAction = "web-dashboard";
    public const string ExitAction = "exit";

    public static IReadOnlyList<TrayMenuFlyoutItem> Rows(ConnectionStatus status, string? gatewayName)
    {
        var connected = status == ConnectionStatus.Connected;
        var rows = new List<TrayMenuFlyoutItem>
        {
            new(LocalizationHelper.Format("Tray_Status", gatewayName ?? LocalizationHelper.GetString("Tray_NoGateway"), LocalizationHelper.GetString("Tray_Status_" + status)))
            {
                IsHeader = true,
            },
            new(LocalizationHelper.GetString("Tray_OpenChat"), nameof(TrayMenuIconIdentity.Chat), "chat"),
        };
        if (connected)
        {
            rows.Add(new(LocalizationHelper.GetString("Tray_Sessions"), nameof(TrayMenuIconIdentity.App), "sessions"));
            rows.Add(new(LocalizationHelper.GetString("Tray_Dashboards"), nameof(TrayMenuIconIdentity.Dashboard), "dashboards"));
            rows.Add(new(LocalizationHelper.GetString("Tray_WebDashboard"), nameof(TrayMenuIconIdentity.Browser), WebDashboardAction));
        }
        rows.Add(new(LocalizationHelper.GetString("Tray_Connection"), nameof(TrayMenuIconIdentity.Device), "connection"));
        rows.Add(new(LocalizationHelper.GetString("Tray_Settings"), nameof(TrayMenuIconIdentity.Settings), "settings"));
        rows.Add(new(LocalizationHelper.GetString("Tray_Exit"), nameof(TrayMenuIconIdentity.Close), ExitAction));
        return rows;
    }

    /// <summary>Runs a row's action.</summary>
    public static void Invoke(string action, IAppCommands commands, Action exit)
    {
        switch (action)
        {
            case "":
                break;
            case ExitAction:
                exit();
                break;
            case WebDashboardAction:
                commands.OpenDashboard();
                break;
            default:
                commands.Navigate(action);
                break;
        }
    }
}
