using SelvaVia.Connection.LocalAi;
using SelvaVia.Shared.ExecApprovals;
using EvdeVio.Services;

namespace EvdeVio.Presentation;

/// <summary>The App-owned objects the service container registers by instance; the optional ones may be null.</summary>
internal sealed record AppServiceContext(
    IUiDispatcher Dispatcher,
    IAppCommands AppCommands,
    SettingsManager Settings,
    IExecApprovalsPresentationStore ExecApprovalsStore,
    IPermissionsPageRuntimeHost PermissionsRuntimeHost,
    ILocalAiRuntime? LocalAiRuntime = null,
    ILocalAiModelSwitcher? LocalAiModelSwitcher = null,
    IDefaultModelGatewayService? DefaultModelGateway = null,
    IModelProviderGatewayService? ModelProviderGateway = null);
