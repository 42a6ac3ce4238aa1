/*
 * Registers the app's core services with a dependency-injection container. Instances already built
 * and carried by the context become singletons, services the container builds itself are added as
 * singletons, and page view models are added as transients. The local AI runtime, model switcher
 * and the two gateway services are optional, and each view model gated on them is registered only
 * when every service it is gated on was registered.
 */
using Microsoft.Extensions.DependencyInjection;
using SelvaVia.Connection.LocalAi;
using SelvaVia.Shared.ExecApprovals;
using SelvaVia.Shared.Inference;
using EvdeVio.Chat;
using EvdeVio.Services;

namespace EvdeVio.Presentation;

internal static class AppServiceRegistration
{
    /// <summary>
    /// Both arguments are checked before any registration, so a null leaves the collection
    /// untouched.
    /// </summary>
    public static IServiceCollection AddEvdeVioCore(
        this IServiceCollection services,
        AppServiceContext context)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(context);

        services.AddSingleton<IUiDispatcher>(context.Dispatcher);
        services.AddSingleton<IAppCommands>(context.AppCommands);
        services.AddSingleton<SettingsManager>(context.Settings);
        services.AddSingleton<IExecApprovalsPresentationStore>(context.ExecApprovalsStore);
        services.AddSingleton<IPermissionsPageRuntimeHost>(context.PermissionsRuntimeHost);

        // A null optional service is left unregistered rather than registered as null.
        if (context.LocalAiRuntime != null)
            services.AddSingleton<ILocalAiRuntime>(context.LocalAiRuntime);
        if (context.LocalAiModelSwitcher != null)
            services.AddSingleton<ILocalAiModelSwitcher>(context.LocalAiModelSwitcher);
        if (context.DefaultModelGateway != null)
            services.AddSingleton<IDefaultModelGatewayService>(context.DefaultModelGateway);
        if (context.ModelProviderGateway != null)
            services.AddSingleton<IModelProviderGatewayService>(context.ModelProviderGateway);

        services.AddSingleton<ISettingsStore, SettingsStore>();
        services.AddSingleton<SandboxStatusStore>();
        services.AddSingleton<IPermissionsPageRuntimeSource, PermissionsPageRuntimeSource>();
        services.AddSingleton<IHostHardwareProbe, CudaHostHardwareProbe>();
        services.AddSingleton<NavigationScopeManager>();
        services.AddSingleton<IChatComposerFactory, ChatComposerFactory>();

        // Transient, so each resolve creates a fresh page view model.
        services.AddTransient<SettingsPageViewModel>();
        services.AddTransient<PermissionsPageViewModel>();
        // Needs both the runtime and the switcher; if either is null, this view model is not
        // registered.
        if (context.LocalAiRuntime != null && context.LocalAiModelSwitcher != null)
            services.AddTransient<LocalAiPageViewModel>();
        if (context.LocalAiRuntime != null
            && context.DefaultModelGateway != null
            && context.ModelProviderGateway != null)
            services.AddTransient<DefaultModelPageViewModel>();

        // Returns the same collection so registration calls can be chained.
        return services;
    }
}
