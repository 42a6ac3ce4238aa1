/*
 * Fills in the product name and version when Initialize is called, not in the constructor.
 */
using System.Reflection;
using Microsoft.UI.Xaml.Controls;
using EvdeVio.Helpers;

namespace EvdeVio.Pages;

/// <summary>The app's name and version.</summary>
public sealed partial class AboutPage : Page
{
    public AboutPage()
    {
        InitializeComponent();
    }

    internal void Initialize()
    {
        var assembly = typeof(AboutPage).Assembly;
        ProductName.Text = LocalizationHelper.GetString("About_ProductName");
        // Prefers the informational version string and falls back to the assembly version. If both
        // are null, the placeholder formats as empty.
        VersionText.Text = LocalizationHelper.Format("About_VersionFormat",
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? assembly.GetName().Version?.ToString());
    }
}
