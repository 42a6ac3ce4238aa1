namespace EvdeVio.Services;

/// <summary>The navigation the app offers its pages; the App implements it.</summary>
internal interface IAppCommands
{
    /// <summary>Shows the page or surface of a navigation tag ("chat", "connection", a dashboards route …).</summary>
    void Navigate(string tag);

    /// <summary>Opens the gateway's web dashboard, at the given path or its start page.</summary>
    void OpenDashboard(string? path = null);

    /// <summary>Opens a gateway route, in the given chat session if any; false when it could not be opened.</summary>
    Task<bool> TryNavigateAsync(string route, string? sessionKey);
}
