/*
 * Mirrors a DefaultModelPageViewModel into WinUI controls for three tasks: choosing the default
 * model, adding a model provider (from a gateway catalog or as a custom endpoint), and running a
 * provider sign-in dialog. Every PropertyChanged from the view model runs a full
 * RefreshFromViewModel. That refresh re-renders all status and enablement, but rebuilds combo-box
 * items only when a list arrives as a new reference. Suppression flags make selections set by the
 * page's own code go unreported to the view model. User events either write selections back to the
 * view model or start its async operations through AsyncEventHandlerGuard. One owned dialog
 * instance is reused, and its show Task is tracked so each new showing is observed once.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using SelvaVia.Shared;
using SelvaVia.SetupEngine.UI.Controls;
using SelvaVia.SetupEngine;
using EvdeVio.Helpers;
using EvdeVio.Presentation;
using System.Text.Json;
using Windows.Foundation;
using Windows.System;

namespace EvdeVio.Pages;

public sealed partial class DefaultModelPage : Page
{
    /// <summary>
    /// Taken from DataContext. It is null when DataContext is not a DefaultModelPageViewModel, and
    /// then refreshes and most handlers do nothing.
    /// </summary>
    private DefaultModelPageViewModel? _viewModel;
    /// <summary>
    /// The Options list last rendered, compared by reference. A new list instance from the view
    /// model triggers a rebuild, but items added to the same instance do not.
    /// </summary>
    private IReadOnlyList<DefaultModelOption>? _renderedOptions;
    /// <summary>
    /// True while this code changes DefaultModelSelector. OnSelectionChanged then ignores the
    /// events instead of writing them back to SelectedOptionId.
    /// </summary>
    private bool _suppressSelection;
    /// <summary>
    /// The Catalog list last rendered into ProviderCatalogSelector, compared by reference like
    /// _renderedOptions.
    /// </summary>
    private IReadOnlyList<ModelProviderCatalogEntry>? _renderedCatalog;
    /// <summary>
    /// The LoginOptions list last rendered into ProviderLoginSelector, compared by reference.
    /// </summary>
    private IReadOnlyList<ModelProviderLoginOption>? _renderedLoginOptions;
    /// <summary>
    /// Suppresses handling in the provider-kind, catalog and login selection handlers while those
    /// controls are changed from code.
    /// </summary>
    private bool _suppressProviderSelection;
    /// <summary>
    /// The Task from the last ShowOwnedAsync that is being observed. It is cleared when sign-in
    /// stops or the page unloads, so the next showing gets a fresh observer.
    /// </summary>
    private Task? _providerDialogTask;
    /// <summary>
    /// One dialog for the page's lifetime. Its four events are wired once in the constructor and
    /// are never unwired.
    /// </summary>
    private readonly ProviderSetupDialog _providerDialog = new();

    public DefaultModelPage()
    {
        InitializeComponent();
        SizeChanged += OnLayoutSizeChanged;
        // Unsubscribing from the old view model before subscribing to the new one stops a replaced
        // view model from still refreshing this page.
        DataContextChanged += (_, args) =>
        {
            if (_viewModel != null)
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel = args.NewValue as DefaultModelPageViewModel;
            if (_viewModel != null)
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            RefreshFromViewModel();
        };
        Loaded += (_, _) =>
        {
            // On each load the visible selection is cleared without reporting it. The refresh
            // below then selects SelectedOptionId again.
            _suppressSelection = true;
            DefaultModelSelector.SelectedItem = null;
            _suppressSelection = false;
            if (_viewModel != null)
            {
                // Removing before adding leaves exactly one subscription, whether
                // DataContextChanged already subscribed or Unloaded removed it before a reload.
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            }
            RefreshFromViewModel();
        };
        Unloaded += (_, _) =>
        {
            if (_viewModel != null)
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            // Forgetting the task before dismissing means a showing after a reload is treated as
            // new and observed again.
            _providerDialogTask = null;
            _providerDialog.Dismiss();
        };
        _providerDialog.ContinueRequested += OnProviderDialogContinue;
        _providerDialog.RefreshRequested += OnProviderDialogRefresh;
        _providerDialog.CancelRequested += OnProviderDialogCancel;
        _providerDialog.ExternalLinkRequested += OnProviderDialogExternalLink;
    }

    /// <summary>
    /// Width in pixels below which the action panels stack. For example, 600 gives Vertical and 720
    /// gives Horizontal, because the test is strictly less than.
    /// </summary>
    private const double CompactActionsWidth = 720;

    private void OnLayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var orientation = e.NewSize.Width < CompactActionsWidth
            ? Orientation.Vertical
            : Orientation.Horizontal;
        ModelActions.Orientation = orientation;
        ProviderApiKeyPanel.Orientation = orientation;
        ProviderSignInPanel.Orientation = orientation;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e) =>
        RefreshFromViewModel();

    private void RefreshFromViewModel()
    {
        // Without a view model the controls keep whatever they last showed.
        if (_viewModel is not { } vm) return;

        DisconnectedInfoBar.IsOpen = !vm.IsConnected;
        // Requires a connection, so a disconnected page shows only the disconnected bar, not both
        // bars.
        ReadOnlyInfoBar.IsOpen = vm.IsConnected && !vm.CanWrite;

        // Rebuild the combo-box items only when the option list itself changed.
        if (!ReferenceEquals(_renderedOptions, vm.Options))
        {
            _renderedOptions = vm.Options;
            _suppressSelection = true;
            DefaultModelSelector.Items.Clear();
            foreach (var option in vm.Options)
            {
                // Options needing auth are disabled, except the current option, which stays
                // enabled so the item in use remains selectable.
                DefaultModelSelector.Items.Add(new ComboBoxItem
                {
                    Tag = option.Id,
                    Content = Format(option),
                    IsEnabled = !option.RequiresAuth || option.Id == vm.CurrentOptionId,
                });
            }
            _suppressSelection = false;
        }

        // Always re-sync the visible selection with the view model's
        // SelectedOptionId, also after the list was rebuilt above.
        _suppressSelection = true;
        // When no item's tag matches SelectedOptionId ordinally, the selection becomes null.
        DefaultModelSelector.SelectedItem = DefaultModelSelector.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, vm.SelectedOptionId, StringComparison.Ordinal));
        _suppressSelection = false;
        // The selector locks while an apply is running, as well as when disconnected or read-only.
        DefaultModelSelector.IsEnabled = vm.IsConnected && vm.CanWrite && !vm.IsApplying;

        // An error takes precedence over the applied confirmation. With neither, the status line
        // is collapsed.
        if (vm.Error is { } error)
        {
            DefaultModelStatusText.Text = error;
            DefaultModelStatusText.Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SystemFillColorCriticalBrush"];
            DefaultModelStatusText.Visibility = Visibility.Visible;
        }
        else if (vm.StatusApplied)
        {
            DefaultModelStatusText.Text = LocalizationHelper.GetString("DefaultModelPage_Applied");
            DefaultModelStatusText.Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"];
            DefaultModelStatusText.Visibility = Visibility.Visible;
        }
        else
        {
            DefaultModelStatusText.Visibility = Visibility.Collapsed;
        }

        ApplyDefaultModelButton.IsEnabled = vm.CanApply;
        DefaultModelBusyIndicator.IsActive = vm.IsApplying;
        DefaultModelBusyIndicator.Visibility = vm.IsApplying ? Visibility.Visible : Visibility.Collapsed;

        RefreshProvidersFromViewModel(vm);
    }

    private void RefreshProvidersFromViewModel(DefaultModelPageViewModel vm)
    {
        var providers = vm.Providers;
        var capabilities = providers.Capabilities;
        // The add-provider card needs both a connection and the manage capability.
        AddProviderCard.Visibility = vm.IsConnected && capabilities.CanManage
            ? Visibility.Visible
            : Visibility.Collapsed;
        GatewayProviderKindRadio.IsEnabled = capabilities.CanUseGatewayProviders;
        CustomProviderKindRadio.IsEnabled = capabilities.CanAddCustom;

        // A capability snapshot can arrive after first render: fall back to
        // the path this host supports.
        _suppressProviderSelection = true;
        // Example: index 0 (gateway) is selected, but capabilities allow only custom, so the index
        // moves to 1. The reverse case moves it back to 0. If neither kind is allowed, the current
        // index is kept.
        if (ProviderKindSelector.SelectedIndex != 1
            && !capabilities.CanUseGatewayProviders
            && capabilities.CanAddCustom)
        {
            ProviderKindSelector.SelectedIndex = 1;
        }
        else if (ProviderKindSelector.SelectedIndex == 1
            && !capabilities.CanAddCustom
            && capabilities.CanUseGatewayProviders)
        {
            ProviderKindSelector.SelectedIndex = 0;
        }
        _suppressProviderSelection = false;
        // Index 1 means the custom-provider path. Any other index, including -1, is treated as
        // gateway.
        var customKind = ProviderKindSelector.SelectedIndex == 1;

        // The gateway panel is shown only when the catalog is Ready. In other states the catalog
        // message below takes its place.
        GatewayProviderPanel.Visibility = !customKind
            && providers.CatalogState == ModelProviderCatalogState.Ready
            ? Visibility.Visible
            : Visibility.Collapsed;
        CustomProviderPanel.Visibility = customKind
            ? Visibility.Visible
            : Visibility.Collapsed;

        // No message for the custom kind or for a Ready catalog (the default arm). A Failed
        // catalog with no detail formats an empty detail.
        var catalogMessage = customKind ? null : providers.CatalogState switch
        {
            ModelProviderCatalogState.Loading => LocalizationHelper.GetString("DefaultModelPage_ProviderCatalogLoading"),
            ModelProviderCatalogState.Empty => LocalizationHelper.GetString("DefaultModelPage_ProviderCatalogEmpty"),
            ModelProviderCatalogState.Failed => LocalizationHelper.Format(
                "DefaultModelPage_ProviderCatalogFailedFormat",
                providers.CatalogErrorDetail ?? string.Empty),
            ModelProviderCatalogState.Unavailable => LocalizationHelper.GetString("DefaultModelPage_ProviderCatalogUnsupported"),
            _ => null,
        };
        ProviderCatalogStatusText.Text = catalogMessage ?? string.Empty;
        ProviderCatalogStatusText.Visibility = catalogMessage is null
            ? Visibility.Collapsed
            : Visibility.Visible;

        // One suppression window covers both rebuilds and both reselections, because Items.Clear
        // and setting SelectedItem raise SelectionChanged.
        _suppressProviderSelection = true;
        if (!ReferenceEquals(_renderedCatalog, providers.Catalog))
        {
            _renderedCatalog = providers.Catalog;
            ProviderCatalogSelector.Items.Clear();
            foreach (var entry in providers.Catalog)
            {
                ProviderCatalogSelector.Items.Add(new ComboBoxItem
                {
                    Tag = entry.Provider,
                    Content = entry.IsConfigured
                        ? LocalizationHelper.Format("DefaultModelPage_ProviderConnectedFormat", entry.DisplayName)
                        : entry.DisplayName,
                });
            }
        }
        // Reselected on every refresh, not only after a rebuild, so the combo follows
        // SelectedProviderId even when the catalog reference is unchanged.
        ProviderCatalogSelector.SelectedItem = FindItem(
            ProviderCatalogSelector, providers.SelectedProviderId);

        if (!ReferenceEquals(_renderedLoginOptions, providers.LoginOptions))
        {
            _renderedLoginOptions = providers.LoginOptions;
            ProviderLoginSelector.Items.Clear();
            foreach (var option in providers.LoginOptions)
            {
                ProviderLoginSelector.Items.Add(new ComboBoxItem
                {
                    Tag = option.Id,
                    Content = option.Label,
                });
            }
        }
        ProviderLoginSelector.SelectedItem = FindItem(
            ProviderLoginSelector, providers.SelectedLoginOptionId);
        _suppressProviderSelection = false;

        // The key row needs both the host capability and the selected provider's support. No
        // selected provider counts as unsupported.
        ProviderApiKeyRow.Visibility = capabilities.CanSetApiKey
            && (providers.SelectedProvider?.ApiKeySupported ?? false)
            ? Visibility.Visible
            : Visibility.Collapsed;
        SaveProviderApiKeyButton.IsEnabled = providers.CanSaveApiKey;

        // Shown whenever any login option exists. The start button's enablement is decided
        // separately by CanStartLogin.
        ProviderSignInRow.Visibility = providers.LoginOptions.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        StartProviderSignInButton.IsEnabled = providers.CanStartLogin;

        AddCustomProviderButton.IsEnabled = providers.CanAddCustom;

        var (status, isError) = FormatProviderStatus(providers);
        ProviderStatusText.Text = status ?? string.Empty;
        ProviderStatusText.Visibility = status is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Errors use the critical brush. ClearValue drops the local value so the foreground
        // returns to the style's default instead of a fixed brush.
        if (isError)
        {
            ProviderStatusText.Foreground = (Microsoft.UI.Xaml.Media.Brush)
                Microsoft.UI.Xaml.Application.Current.Resources["SystemFillColorCriticalBrush"];
        }
        else
        {
            ProviderStatusText.ClearValue(TextBlock.ForegroundProperty);
        }

        RefreshProviderDialog(providers);
    }

    /// <summary>
    /// Keeps the owned dialog in step with the login state: dismissed when no login is active,
    /// otherwise updated and shown.
    /// </summary>
    private void RefreshProviderDialog(ModelProviderSetupViewModel providers)
    {
        // The dialog is dismissed only if this page is tracking a showing, and clearing the task
        // lets a later login start a new observer.
        if (!providers.LoginActive)
        {
            // Retire the dialog this page showed.
            if (_providerDialogTask is not null)
            {
                _providerDialogTask = null;
                _providerDialog.Dismiss();
            }
            return;
        }

        // A Request error shows the raw detail. The other known errors map to localized text, and
        // no error gives null.
        string? loginStatus = providers.LoginError switch
        {
            ModelProviderLoginError.Request => providers.LoginErrorDetail,
            ModelProviderLoginError.TimedOut => LocalizationHelper.GetString("DefaultModelPage_ProviderSignInTimedOut"),
            ModelProviderLoginError.UnsupportedStep => LocalizationHelper.GetString("DefaultModelPage_ProviderSignInUnsupported"),
            ModelProviderLoginError.CancelUnconfirmed => LocalizationHelper.GetString("DefaultModelPage_ProviderSignInCancelUnconfirmed"),
            _ => null,
        };

        var waitingMessage = providers.LoginBusy
            ? LocalizationHelper.GetString("DefaultModelPage_ProviderSignInWaiting")
            : string.Empty;

        // The dialog's content is updated on every refresh before the XamlRoot check, so it is
        // current when it first appears.
        _providerDialog.Update(
            providers.LoginStep,
            providers.LoginPhase,
            providers.LoginBusy,
            canClose: true,
            cancelling: providers.LoginCancelling,
            waitingMessage: waitingMessage,
            statusMessage: loginStatus,
            title: providers.LoginTitle);

        // XamlRoot is absent until the page is attached; the dialog shows on
        // the first refresh after that. If the dialog cannot open, the
        // sign-in is cancelled.
        if (XamlRoot is null)
            return;
        // Called on every refresh while a login is active. A new observer starts only when the
        // returned Task differs by reference from the one tracked.
        var showing = _providerDialog.ShowOwnedAsync(XamlRoot, ActualTheme);
        if (!ReferenceEquals(showing, _providerDialogTask))
        {
            _providerDialogTask = showing;
            _ = ObserveProviderDialogAsync(showing, providers);
        }
    }

    /// <summary>
    /// Waits for a dialog showing to finish. If it fails with InvalidOperationException or
    /// COMException, the failure is logged and the login is cancelled so it does not wait for a
    /// dialog that never opened. Other exception types are not caught here.
    /// </summary>
    private static async Task ObserveProviderDialogAsync(
        Task showing,
        ModelProviderSetupViewModel providers)
    {
        try
        {
            await showing;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            Services.Logger.Warn($"Provider sign-in dialog could not open: {ex.Message}");
            // The method is static, so it cancels through the providers instance passed in, not
            // through _viewModel.
            AsyncEventHandlerGuard.Run(
                providers.CancelLoginAsync,
                new AppLogger(),
                nameof(ObserveProviderDialogAsync));
        }
    }

    /// <summary>
    /// Maps the provider status to a message and an error flag. SignInFailed, SignInInterrupted,
    /// RequestFailed and Invalid are flagged as errors. Unknown statuses give (null, false), which
    /// hides the status line.
    /// </summary>
    private static (string? Text, bool IsError) FormatProviderStatus(
        ModelProviderSetupViewModel providers)
    {
        // A null subject is formatted as an empty string.
        var subject = providers.StatusSubject ?? string.Empty;
        switch (providers.Status)
        {
            case ModelProviderStatus.ApiKeySaved:
                // The saved message is followed by StatusDetail when there is one, using
                // AppendDetail.
                return (
                    AppendDetail(
                        LocalizationHelper.Format(
                            "DefaultModelPage_ProviderApiKeySaved", subject),
                        providers.StatusDetail),
                    false);
            case ModelProviderStatus.CustomProviderAdded:
                return (
                    LocalizationHelper.Format(
                        "DefaultModelPage_CustomProviderAdded", subject),
                    false);
            case ModelProviderStatus.SignedIn:
                return (
                    LocalizationHelper.Format(
                        "DefaultModelPage_ProviderSignedIn", subject),
                    false);
            case ModelProviderStatus.SignedInRestartRequired:
                return (
                    LocalizationHelper.Format(
                        "DefaultModelPage_ProviderSignedInRestart", subject),
                    false);
            case ModelProviderStatus.SignInCancelled:
                return (
                    LocalizationHelper.GetString("DefaultModelPage_ProviderSignInCancelled"),
                    false);
            case ModelProviderStatus.SignInFailed:
                // With no detail the generic failure text is used. With a detail, the
                // request-failed format wraps it.
                var failure = providers.StatusDetail;
                return (
                    failure is null
                        ? LocalizationHelper.GetString("DefaultModelPage_ProviderSignInFailed")
                        : LocalizationHelper.Format(
                            "DefaultModelPage_ProviderRequestFailedFormat", failure),
                    true);
            case ModelProviderStatus.SignInInterrupted:
                return (
                    LocalizationHelper.GetString("DefaultModelPage_ProviderSignInInterrupted"),
                    true);
            case ModelProviderStatus.RequestFailed:
                return (
                    LocalizationHelper.Format(
                        "DefaultModelPage_ProviderRequestFailedFormat",
                        providers.StatusDetail ?? string.Empty),
                    true);
            case ModelProviderStatus.Invalid:
                // Any validation error not listed, including none, falls back to the
                // invalid-model-id message.
                var key = providers.ValidationError switch
                {
                    CustomProviderValidationError.InvalidProviderId
                        => "DefaultModelPage_CustomInvalidProviderId",
                    CustomProviderValidationError.ProviderIdReserved
                        => "DefaultModelPage_CustomProviderIdReserved",
                    CustomProviderValidationError.ProviderIdInUse
                        => "DefaultModelPage_CustomProviderIdInUse",
                    CustomProviderValidationError.InvalidBaseUrl
                        => "DefaultModelPage_CustomInvalidBaseUrl",
                    CustomProviderValidationError.ApiKeyRequired
                        => "DefaultModelPage_CustomApiKeyRequired",
                    CustomProviderValidationError.MissingModels
                        => "DefaultModelPage_CustomMissingModels",
                    _ => "DefaultModelPage_CustomInvalidModelId",
                };
                return (LocalizationHelper.GetString(key), true);
            default:
                return (null, false);
        }
    }

    /// <summary>
    /// Matches Tag against tag with ordinal comparison and returns null when nothing matches. A
    /// null tag matches the first item whose Tag is null or not a string.
    /// </summary>
    private static ComboBoxItem? FindItem(ComboBox combo, string? tag) =>
        combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag as string, tag, StringComparison.Ordinal));

    /// <summary>
    /// Builds a combo label. For example, DisplayName "X" with Provider "p" gives "X (p)". Local-AI
    /// options use their own format and never get the provider suffix, and RequiresAuth wraps
    /// whichever label results.
    /// </summary>
    private static string Format(DefaultModelOption option)
    {
        var label = option.IsLocalAi
            ? LocalizationHelper.Format("DefaultModelPage_LocalAiOptionFormat", option.DisplayName)
            : option.Provider is null
                ? option.DisplayName
                : option.DisplayName + " (" + option.Provider + ")";
        return option.RequiresAuth
            ? LocalizationHelper.Format("DefaultModelPage_RequiresAuthFormat", label)
            : label;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelection || _viewModel is null)
            return;
        // Items without a string Tag are ignored.
        if (DefaultModelSelector.SelectedItem is ComboBoxItem item && item.Tag is string id)
        {
            _viewModel.SelectedOptionId = id;
        }
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // With no view model, the guard runs an already completed false task.
        AsyncEventHandlerGuard.Run(
            () => _viewModel?.ApplyAsync() ?? Task.FromResult(false),
            new AppLogger(),
            nameof(OnApply));
    }

    private void OnRefresh(object sender, RoutedEventArgs e)
    {
        _viewModel?.Refresh();
    }

    private void OnOpenConnection(object sender, RoutedEventArgs e)
    {
        _viewModel?.OpenConnection();
    }

    private void OnManageLocalAi(object sender, RoutedEventArgs e)
    {
        _viewModel?.OpenLocalAi();
    }

    /// <summary>
    /// The provider kind has no view-model state. A refresh re-evaluates the panels, catalog
    /// message and fallback for the newly chosen kind.
    /// </summary>
    private void OnProviderKindChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressProviderSelection || _viewModel is null)
            return;
        RefreshFromViewModel();
    }

    private void OnProviderCatalogSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressProviderSelection || _viewModel is null)
            return;
        if (ProviderCatalogSelector.SelectedItem is ComboBoxItem {Tag: string id})
            _viewModel.Providers.SelectedProviderId = id;
    }

    private void OnProviderLoginSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressProviderSelection || _viewModel is null)
            return;
        if (ProviderLoginSelector.SelectedItem is ComboBoxItem {Tag: string id})
            _viewModel.Providers.SelectedLoginOptionId = id;
    }

    private void OnSaveProviderApiKey(object sender, RoutedEventArgs e)
    {
        // The key is read and the box cleared before the save starts, so the box is empty whether
        // the save succeeds or fails.
        var apiKey = ProviderApiKeyBox.Password;
        ProviderApiKeyBox.Password = string.Empty;
        if (_viewModel is { } vm)
        {
            AsyncEventHandlerGuard.Run(
                () => vm.Providers.SaveApiKeyAsync(apiKey),
                new AppLogger(),
                nameof(OnSaveProviderApiKey));
        }
    }

    private void OnStartProviderSignIn(object sender, RoutedEventArgs e)
    {
        if (_viewModel is { } vm)
        {
            AsyncEventHandlerGuard.Run(
                vm.Providers.StartLoginAsync,
                new AppLogger(),
                nameof(OnStartProviderSignIn));
        }
    }

    private void OnAddCustomProvider(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not { } vm)
            return;

        var providerId = CustomProviderIdBox.Text;
        var baseUrl = CustomProviderBaseUrlBox.Text;
        // Falls back to "openai-completions" when no API item is selected or its Tag is not a
        // string.
        var api = (CustomProviderApiSelector.SelectedItem as ComboBoxItem)?.Tag as string
            ?? "openai-completions";
        var apiKey = CustomProviderApiKeyBox.Password;
        var models = CustomProviderModelsBox.Text;

        // All field values are read before the async call, so edits made during the request do not
        // change what is sent.
        AsyncEventHandlerGuard.Run(async () =>
        {
            var added = await vm.Providers.AddCustomProviderAsync(
                providerId, baseUrl, api, apiKey, models);
            // Always clear the key; the other fields only on success.
            CustomProviderApiKeyBox.Password = string.Empty;
            if (!added)
                return;
            CustomProviderIdBox.Text = string.Empty;
            CustomProviderBaseUrlBox.Text = string.Empty;
            CustomProviderModelsBox.Text = string.Empty;
        },
            new AppLogger(),
            nameof(OnAddCustomProvider));
    }

    private void OnProviderDialogContinue()
    {
        // Continue does nothing without a view model, without a pending login step, or while the
        // dialog reports it cannot submit.
        if (_viewModel is not { } vm
            || vm.Providers.LoginStep is not { } step
            || !_providerDialog.CanSubmit)
        {
            return;
        }
        JsonElement? answer = _providerDialog.TakeAnswer();
        // The step Id is captured at click time, so the answer goes with the step the user was
        // shown even if the step changes during submission.
        AsyncEventHandlerGuard.Run(
            () => vm.Providers.SubmitLoginAnswerAsync(step.Id, answer),
            new AppLogger(),
            nameof(OnProviderDialogContinue));
    }

    private void OnProviderDialogRefresh()
    {
        if (_viewModel is { } vm)
        {
            AsyncEventHandlerGuard.Run(
                vm.Providers.RefreshLoginAsync,
                new AppLogger(),
                nameof(OnProviderDialogRefresh));
        }
    }

    private void OnProviderDialogCancel()
    {
        if (_viewModel is { } vm)
        {
            AsyncEventHandlerGuard.Run(
                vm.Providers.CancelLoginAsync,
                new AppLogger(),
                nameof(OnProviderDialogCancel));
        }
    }

    private void OnProviderDialogExternalLink(string url)
    {
        AsyncEventHandlerGuard.Run(
            () => OpenExternalLinkAsync(url),
            new AppLogger(),
            nameof(OnProviderDialogExternalLink));
    }

    private static async Task OpenExternalLinkAsync(string url)
    {
        // Links rejected by TryGetExternalUri are only logged and never launched.
        if (!GatewayAiSetupPresentation.TryGetExternalUri(url, out var uri))
        {
            Services.Logger.Warn("Provider sign-in link was not a valid http(s) URL.");
            return;
        }
        // A false result from the launcher is logged. Exceptions reach the guard that started this
        // task.
        if (!await Launcher.LaunchUriAsync(uri))
        {
            Services.Logger.Warn("Provider sign-in link could not be opened.");
        }
    }

    /// <summary>
    /// Appends detail after a space, for example ("Saved", "ok") gives "Saved ok". A null detail
    /// returns text unchanged.
    /// </summary>
    internal static string AppendDetail(string text, string? detail) =>
        detail is null ? text : text + " " + detail;
}
