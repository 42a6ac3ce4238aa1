using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace EvdeVio.Dashboards;

/// <summary>
/// Shared, initialized WebView2 environment for board widgets. Every widget
/// controller is created from this one environment and gets its own in-private
/// profile, avoiding one full environment initialization per widget.
/// </summary>
internal static class BoardWebViewEnvironment
{
    public const string WidgetProfile = "selvavia-board-widgets";

    /// <summary>
    /// Holds the one pending or finished creation, so every widget awaits the same environment
    /// rather than starting its own.
    /// </summary>
    private static Task<CoreWebView2Environment>? s_environment;

    public static Task<CoreWebView2Environment> GetAsync()
    {
        var environment = s_environment;
        // Retry only after creation has definitively failed or been aborted. A slow
        // first runtime download must not make a second callback create another
        // environment.
        if (environment is null || environment.IsFaulted || environment.IsCanceled)
            s_environment = CreateAsync();
        return s_environment;
    }

    public static CoreWebView2ControllerOptions CreateControllerOptions(
        CoreWebView2Environment environment,
        string profile)
    {
        var options = environment.CreateCoreWebView2ControllerOptions();
        // The environment is shared by every widget controller. Assign the profile
        // per controller; do not mutate one shared default profile from renderers
        // that can run concurrently on the UI thread.
        options.ProfileName = profile;
        // In-private mode means the widget's browsing data is not kept once the profile closes.
        options.IsInPrivateModeEnabled = true;
        return options;
    }

    /// <summary>
    /// Enables scripts and web messages only; host objects, dev tools, context menus,
    /// dialogs, zoom, accelerator keys, autofill and the built-in error page stay off.
    /// </summary>
    public static void ApplyLockedDownSettings(CoreWebView2Settings settings)
    {
        settings.IsScriptEnabled = true;
        settings.IsWebMessageEnabled = true;
        settings.AreHostObjectsAllowed = false;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsBuiltInErrorPageEnabled = false;
    }

    public static void DenyAmbientCapabilities(CoreWebView2 core)
    {
        // The request is denied and marked handled, so no permission prompt reaches the user.
        core.PermissionRequested += (_, args) =>
        {
            args.State = CoreWebView2PermissionState.Deny;
            args.Handled = true;
        };
        core.DownloadStarting += (_, args) =>
        {
            args.Cancel = true;
            args.Handled = true;
        };
        // External protocol launches and HTTP basic-auth requests are cancelled outright instead
        // of showing a dialog.
        core.LaunchingExternalUriScheme += (_, args) => args.Cancel = true;
        core.BasicAuthenticationRequested += (_, args) => args.Cancel = true;
    }

    private static async Task<CoreWebView2Environment> CreateAsync()
    {
        var userDataFolder = System.IO.Path.Combine(
            App.DataDirectory,
            "WebView2-Dashboards");
        // CreateDirectory does nothing if the folder already exists, so a retry after a failed
        // creation is harmless.
        System.IO.Directory.CreateDirectory(userDataFolder);
        // A null browser folder selects the installed WebView2 runtime rather than a fixed-version
        // copy.
        return await CoreWebView2Environment.CreateWithOptionsAsync(
            browserExecutableFolder: null,
            userDataFolder,
            new CoreWebView2EnvironmentOptions());
    }
}
