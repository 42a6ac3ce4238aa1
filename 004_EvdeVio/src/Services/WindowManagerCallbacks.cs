/*
 * Declares a bundle of delegates through which window code reaches application services, settings,
 * startup arguments and setup hooks without holding those objects directly. Each service is
 * exposed as a Func, so whatever instance it returns is read when the delegate is invoked rather
 * than fixed when the record is built.
 */
using Microsoft.UI.Xaml;
using SelvaVia.Connection;
using SelvaVia.Connection.LocalAi;
using EvdeVio.Presentation;
using SelvaVia.SetupEngine;
using SelvaVia.SetupEngine.UI;

namespace EvdeVio.Services;

/// <summary>
/// The last seven parameters are optional and default to null, so code that invokes them must check
/// for null first or it throws NullReferenceException.
/// </summary>
internal sealed record WindowManagerCallbacks(
    Func<AppState> GetAppState, Func<AppNotificationService> GetAppNotificationService,
    Func<GatewayConnectionManager> GetConnectionManager, Func<GatewayRegistry> GetGatewayRegistry,
    Func<SettingsManager> GetSettings, Func<GatewayDirectConnectService> GetGatewayDirectConnectService,
    Func<ILocalAiRuntime> GetLocalAiRuntime, Func<NodeService> GetNodeService, Func<IPageActivator> GetPageActivator,
    Func<string> GetPendingChatSessionKey, Func<string[]> GetStartupArgs, Func<string, bool> IsDeepLinkArg,
    Func<bool> RequiresSetup,
    Action Connect, Action Disconnect,
    EventHandler SettingsSaved, EventHandler AdvancedSetupRequested,
    EventHandler<SetupCompletedEventArgs> SetupCompleted, Action<Window> ApplyTheme,
    Func<SetupNativeCompletion, CancellationToken, Task> PublishNativeCompletion = null,
    Func<bool, CancellationToken, Task> ApplyNativeStartup = null,
    Func<ISettingsStore> GetSettingsStore = null,
    Func<LocalAiGatewayLifecycle> GetLocalAiGatewayLifecycle = null,
    Func<SetupNativePreparation, CancellationToken, Task> PublishNativePreparation = null,
    Func<SetupNativeCompletion, string, CancellationToken, Task<bool>> OpenSetupDashboard = null,
    Action<bool> MainWindowVisibilityChanged = null);
