/*
 * Sets the page title and the three toggle headers from localized strings when Initialize is
 * called. It reads and writes no setting values itself.
 */
using Microsoft.UI.Xaml.Controls;
using EvdeVio.Helpers;

namespace EvdeVio.Pages;

/// <summary>The app's settings; its DataContext is the SettingsPageViewModel the page activator gives it.</summary>
public sealed partial class SettingsPage : Page
{
    public SettingsPage()
    {
        InitializeComponent();
    }

    internal void Initialize()
    {
        TitleText.Text = LocalizationHelper.GetString("SettingsPage_Title");
        ShowCompletedSessionsToggle.Header = LocalizationHelper.GetString("SettingsPage_ShowCompletedSessions");
        NavPaneOpenToggle.Header = LocalizationHelper.GetString("SettingsPage_NavPaneOpen");
        FollowGatewayThemeToggle.Header = LocalizationHelper.GetString("SettingsPage_FollowGatewayTheme");
    }
}
