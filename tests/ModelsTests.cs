/*
 * Tests drive the model-settings logic: the default-model page, provider setup with API keys, a
 * sign-in wizard and custom providers, and the local llama.cpp runtime. Each gateway test starts a
 * StubGateway seeded with JSON for models, config or providers, and connects a real
 * SelvaViaGatewayClient. It builds view models through the Models helpers, then reads the config
 * back with config.get to check what was written. The pure policy tests use no gateway, and the
 * progress-coalescing test also needs no network. Small helpers at the end supply dispatchers,
 * navigation recording and a fixed permissions source.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using EvdeVio.Presentation;
using EvdeVio.Services;
using SelvaVia.Connection;
using SelvaVia.Connection.LocalAi;
using SelvaVia.Shared;
using Xunit;

namespace SelvaVia.Tests;

/// <summary>Job 22: the default model and the model providers, over the real client and the stand-in gateway.</summary>
public sealed class DefaultModelTests
{
    /// <summary>
    /// Provider catalog seed: openai accepts API keys, and github-copilot has a single device-code
    /// login option. That option's steps are a progress step followed by a select step named "org",
    /// where the sign-in tests expect the wizard to pause.
    /// </summary>
    private const string ProvidersSeed = """
        { "modelProviders": [
            { "provider": "openai", "apiKeySupported": true },
            { "provider": "github-copilot", "loginOptions": [ { "id": "copilot-device", "label": "Device code", "kind": "device-code", "steps": [
                { "id": "code", "type": "progress", "message": "Enter ABCD-1234", "url": "https://github.com/login/device" },
                { "id": "org", "type": "select", "options": [ { "value": "me", "label": "Personal" } ] } ] } ] } ] }
        """;

    [Fact]
    public async Task AppliedDefaultModelBecomesTheGatewayPrimaryAndClearsTheDefaultAgentsOverride()
    {
        // The config's defaults name gpt-4o as primary, but the "main" agent overrides it with
        // gpt-4o-mini.
        await using var gateway = await StubGateway.StartAsync("""
            { "models": [ { "id": "gpt-4o", "name": "GPT-4o", "provider": "openai" }, { "id": "sonnet", "name": "Sonnet", "provider": "anthropic" } ],
              "config": { "agents": { "defaults": { "model": { "primary": "openai/gpt-4o" } }, "list": [ { "id": "main", "model": { "primary": "openai/gpt-4o-mini" } } ] } } }
            """);
        await using var client = await Models.ConnectAsync(gateway);
        var (vm, service, commands) = Models.DefaultModelPage(client, gateway, new LocalAiRuntime(() => new(), _ => { }, () => client));

        vm.Activate(null);
        // Options load asynchronously after Activate, so the test polls until three are listed.
        await Wait.Eventually(() => vm.Options.Count == 3);
        // The agent override, not the defaults primary, is reported as the current model.
        Assert.Equal("openai/gpt-4o-mini", vm.CurrentOptionId);
        // The runtime was built from empty settings, so the list offers no local-AI option.
        Assert.DoesNotContain(vm.Options, option => option.IsLocalAi);

        vm.SelectedOptionId = "anthropic/sonnet";
        // Applying writes defaults.model.primary and clears the agent override. The applied model
        // then becomes current, and since the selection now equals current, CanApply turns false.
        Assert.True(await vm.ApplyAsync());
        var config = await Models.ConfigAsync(client);
        Assert.Equal("anthropic/sonnet", config.GetProperty("agents").GetProperty("defaults").GetProperty("model").GetProperty("primary").GetString());
        Assert.Null(service.Current.DefaultAgentModel);
        Assert.Equal("anthropic/sonnet", vm.CurrentOptionId);
        Assert.True(vm.StatusApplied);
        Assert.False(vm.CanApply);

        vm.OpenLocalAi();
        // OpenLocalAi goes through IAppCommands.Navigate with the "local-ai" tag.
        Assert.Equal(["local-ai"], commands.Tags);
    }

    [Fact]
    public async Task ApiKeyIsSavedForTheProviderAndAnEmptyKeyIsRefused()
    {
        await using var gateway = await StubGateway.StartAsync(ProvidersSeed);
        await using var client = await Models.ConnectAsync(gateway);
        var service = Models.ProviderService(client);
        var providers = await Models.ProviderSetupAsync(service);

        providers.SelectedProviderId = "openai";
        // A key of only spaces is refused by the view model, which returns false instead of
        // throwing.
        Assert.False(await providers.SaveApiKeyAsync("   "));
        // The service also rejects an empty key on its own, with an error message that names the
        // apiKey field.
        var refused = await Assert.ThrowsAnyAsync<InvalidOperationException>(() => service.SetApiKeyAsync("openai", ""));
        Assert.Contains("apiKey", refused.Message);
        Assert.False(providers.SelectedProvider!.IsConfigured);

        // A key padded with spaces is accepted, and the provider then reports itself as
        // configured.
        Assert.True(await providers.SaveApiKeyAsync(" sk-test "));
        Assert.Equal(ModelProviderStatus.ApiKeySaved, providers.Status);
        Assert.True(providers.SelectedProvider!.IsConfigured);
    }

    [Fact]
    public async Task SignInWizardPollsTheGatewayStepAsksTheUserAndCompletesOrIsCancelled()
    {
        await using var gateway = await StubGateway.StartAsync(ProvidersSeed);
        await using var client = await Models.ConnectAsync(gateway);
        var providers = await Models.ProviderSetupAsync(Models.ProviderService(client));
        providers.SelectedProviderId = "github-copilot";
        // Selecting a provider with only one login option selects that option automatically.
        Assert.Equal("copilot-device", providers.SelectedLoginOptionId);

        // The login moves past the progress step and waits at the select step for an answer.
        await providers.StartLoginAsync();
        Assert.Equal("org", providers.LoginStep?.Id);
        Assert.Equal(GatewayAiSetupPhase.Waiting, providers.LoginPhase);
        await providers.SubmitLoginAnswerAsync("org", JsonSerializer.SerializeToElement("me"));
        Assert.False(providers.LoginActive);
        Assert.Equal(ModelProviderStatus.SignInCompleted, providers.Status);
        // IsConfigured updates asynchronously after the sign-in completes, so the test polls for
        // it.
        await Wait.Eventually(() => providers.SelectedProvider?.IsConfigured == true);

        // A second run reaches the same step and is cancelled there, which ends the login with
        // SignInCancelled.
        await providers.StartLoginAsync();
        Assert.Equal("org", providers.LoginStep?.Id);
        await providers.CancelLoginAsync();
        Assert.False(providers.LoginActive);
        Assert.Equal(ModelProviderStatus.SignInCancelled, providers.Status);
    }

    [Fact]
    public async Task CustomProviderIsPatchedIntoTheConfigOnceAndItsModelsAreListed()
    {
        await using var gateway = await StubGateway.StartAsync(ProvidersSeed);
        await using var client = await Models.ConnectAsync(gateway);
        var providers = await Models.ProviderSetupAsync(Models.ProviderService(client));

        // The model text "m1,\nm2" yields two models, split on the comma and the newline. With no
        // API key, the provider is written with auth "none".
        Assert.True(await providers.AddCustomProviderAsync("my-llm", "http://127.0.0.1:9/v1", "openai-completions", null, "m1,\nm2"));
        Assert.Equal(ModelProviderStatus.CustomProviderAdded, providers.Status);
        var provider = (await Models.ConfigAsync(client)).GetProperty("models").GetProperty("providers").GetProperty("my-llm");
        Assert.Equal("none", provider.GetProperty("auth").GetString());
        Assert.Equal(2, provider.GetProperty("models").GetArrayLength());
        // After the patch, models.list on the gateway also reports models under the new provider
        // id.
        var listed = await client.SendWizardRequestAsync("models.list", new { }, 5000);
        Assert.Contains(listed.GetProperty("models").EnumerateArray(), model => model.GetProperty("provider").GetString() == "my-llm");

        // Adding the same id again is refused before anything is written.
        Assert.False(await providers.AddCustomProviderAsync("my-llm", "http://127.0.0.1:9/v1", "openai-completions", null, "m3"));
        Assert.Equal(CustomProviderValidationError.ProviderIdInUse, providers.ValidationError);
        // "llamacpp" is refused as reserved, since it is the provider id that the local runtime
        // itself writes into the config.
        Assert.False(await providers.AddCustomProviderAsync("llamacpp", "http://127.0.0.1:9/v1", "openai-completions", null, "m3"));
        Assert.Equal(CustomProviderValidationError.ProviderIdReserved, providers.ValidationError);
    }
}

/// <summary>Job 23: the local runtime against the stand-in llama.cpp server, and the rules it rests on.</summary>
public sealed class LocalAiTests
{
    [Fact]
    public async Task LocalAiOptionStartsTheServerRoutesTheGatewayAndACloudChoiceHandsItBack()
    {
        await using var gateway = await StubGateway.StartAsync("""
            { "models": [ { "id": "gpt-4o", "provider": "openai" }, { "id": "sonnet", "provider": "anthropic" } ],
              "config": { "agents": { "defaults": { "model": { "primary": "openai/gpt-4o" } } } } }
            """);
        await using var client = await Models.ConnectAsync(gateway);
        // LocalSettings makes a temporary models folder holding tiny.gguf and picks a free
        // loopback port.
        var settings = Models.LocalSettings("tiny");
        // The runtime reads settings through the first delegate and saves through the second.
        // Saved changes land in the local variable, which later asserts read back.
        var runtime = new LocalAiRuntime(() => settings, saved => settings = saved, () => client);
        // The runtime is refreshed before the page is built, so the page can offer the local
        // option.
        await runtime.RefreshAsync();
        var (vm, _, _) = Models.DefaultModelPage(client, gateway, runtime);

        vm.Activate(null);
        await Wait.Eventually(() => vm.Options.Any(option => option.IsLocalAi));
        vm.SelectedOptionId = DefaultModelPageViewModel.LocalAiOptionId;
        // Choosing local AI starts the server, so the state becomes Owned. The previous cloud
        // primary moves to fallbacks[0], and the llamacpp provider's baseUrl is the runtime
        // endpoint plus "/v1".
        Assert.True(await vm.ApplyAsync(), vm.Error);
        Assert.Equal(LocalAiRuntimeState.Owned, runtime.Snapshot.State);
        Assert.Equal(DefaultModelPageViewModel.LocalAiOptionId, vm.CurrentOptionId);
        var config = await Models.ConfigAsync(client);
        var model = config.GetProperty("agents").GetProperty("defaults").GetProperty("model");
        Assert.Equal("llamacpp/tiny", model.GetProperty("primary").GetString());
        Assert.Equal("openai/gpt-4o", model.GetProperty("fallbacks")[0].GetString());
        Assert.Equal($"{runtime.Snapshot.Endpoint}/v1", config.GetProperty("models").GetProperty("providers").GetProperty("llamacpp").GetProperty("baseUrl").GetString());

        vm.SelectedOptionId = "anthropic/sonnet";
        // Choosing a cloud model afterwards stops the server, so the state returns to Installed,
        // and writes the cloud model as primary.
        Assert.True(await vm.ApplyAsync(), vm.Error);
        Assert.Equal(LocalAiRuntimeState.Installed, runtime.Snapshot.State);
        model = (await Models.ConfigAsync(client)).GetProperty("agents").GetProperty("defaults").GetProperty("model");
        Assert.Equal("anthropic/sonnet", model.GetProperty("primary").GetString());
        Assert.Equal("anthropic/sonnet", vm.CurrentOptionId);
    }

    [Fact]
    public async Task LocalAiPageSwitchesTheRunningModelWithProgressAndAStopWithoutFallbackNeedsResolution()
    {
        await using var gateway = await StubGateway.StartAsync("""{ "config": {} }""");
        await using var client = await Models.ConnectAsync(gateway);
        // Two models are in the folder, and "tiny" is selected first.
        var settings = Models.LocalSettings("tiny", "second");
        var runtime = new LocalAiRuntime(() => settings, saved => settings = saved, () => client);
        var vm = new LocalAiPageViewModel(runtime, runtime, new InlineDispatcher());
        vm.Activate(null);
        await Wait.Eventually(() => vm.Models.Count == 2);
        Assert.True(vm.CanStart);

        await vm.StartAsync();
        Assert.True(vm.CanStop);
        vm.SelectedModelId = "second";
        // The switch reports progress phases, and the test polls until one reports Completed. The
        // new model id is saved to settings and written as the gateway primary.
        await vm.SwitchAsync();
        await Wait.Eventually(() => vm.SwitchProgress?.Phase == LocalAiModelSwitchPhase.Completed);
        Assert.Equal("second", settings.ModelId);
        Assert.Equal(LocalAiRuntimeState.Owned, vm.Snapshot.State);
        Assert.Equal("llamacpp/second", (await Models.ConfigAsync(client)).GetProperty("agents").GetProperty("defaults").GetProperty("model").GetProperty("primary").GetString());

        await vm.StopAsync();
        // The config seed had no fallback model. After stopping, the gateway route is flagged as
        // needing resolution, and the detail mentions the fallback.
        Assert.Equal(LocalAiRuntimeState.Installed, vm.Snapshot.State);
        Assert.True(vm.Snapshot.GatewayRouteRequiresResolution);
        Assert.Contains("fallback", vm.Snapshot.Detail);
    }

    [Fact]
    public async Task OnlyReadableGgufFilesAreModelsAndAnUnreadableSelectionIsNotStarted()
    {
        var settings = Models.LocalSettings("tiny") with { ModelId = "broken" };
        // The selected "broken" file holds text instead of GGUF content, so it is not listed as a
        // model.
        await File.WriteAllTextAsync(Path.Combine(settings.ModelsDirectory!, "broken.gguf"), "not a model");
        var runtime = new LocalAiRuntime(() => settings, _ => { }, () => null);

        var snapshot = await runtime.EnsureStartedAsync();
        // Only tiny is readable, so the models are available but none is selected. The server is
        // not started, and the state stays Installed.
        Assert.Equal(LocalAiModelAvailabilityState.AvailableUnselected, snapshot.ModelEvidence.State);
        Assert.Equal("tiny", Assert.Single(snapshot.ModelEvidence.Models).Id);
        Assert.Equal(LocalAiRuntimeState.Installed, snapshot.State);
        Assert.Equal("No local model is selected.", snapshot.Detail);
        Assert.True(LocalAiRuntimePresentation.HasManagedInstall(snapshot));
        // Default settings do not count as a managed install, while settings with a server path
        // and models folder do.
        Assert.False(LocalAiRuntimePresentation.HasManagedInstall(
            await new LocalAiRuntime(() => new(), _ => { }, () => null).RefreshAsync()));
    }

    [Theory]
    [InlineData("openai/gpt-4o", true)]
    [InlineData("gpt-4o", false)]
    [InlineData("openrouter/meta/llama", false)]
    [InlineData("llamacpp/tiny", false)]
    [InlineData("openai/ ", false)]
    public void FallbackModelMustBeASingleSlashCloudModel(string model, bool valid)
    {
        // In these cases, only provider/model with exactly one slash and a non-blank model passes.
        // A llamacpp model is rejected as a fallback.
        if (valid) LocalAiGatewayModelPolicy.ValidateFallbackModel(model);
        else Assert.Throws<InvalidDataException>(() => LocalAiGatewayModelPolicy.ValidateFallbackModel(model));
    }

    /// <summary>
    /// Recovery needs exactly one record on a loopback URL whose id matches the local gateway id
    /// exactly ("GW" fails), with app ownership. With no records, a clean machine gets NewInstall,
    /// and leftover data blocks it.
    /// </summary>
    [Theory]
    [InlineData(1, "ws://127.0.0.1:18789", true, "gw", true, false, "Recovery")]
    [InlineData(1, "ws://gateway.example:18789", true, "gw", true, false, "Blocked")]
    [InlineData(1, "ws://127.0.0.1:18789", true, "GW", true, false, "Blocked")]
    [InlineData(1, "ws://127.0.0.1:18789", true, "gw", false, false, "Blocked")]
    [InlineData(0, null, false, null, false, false, "NewInstall")]
    [InlineData(0, null, false, null, false, true, "Blocked")]
    [InlineData(2, "ws://127.0.0.1:18789", true, "gw", true, false, "Blocked")]
    public void SetupRouteRecoversOnlyTheOneAppOwnedLoopbackGatewayAndInstallsOnlyOnAClearMachine(
        int owners, string? url, bool hasLocalGateway, string? localGatewayId, bool appOwned, bool dataLeftOver, string expected)
    {
        var records = Enumerable.Range(0, owners)
            .Select(i => new GatewayRecord { Id = i == 0 ? "gw" : $"gw{i}", Url = url!, SetupManagedDistroName = " SelvaVia " }).ToList();
        var route = Enum.Parse<LocalAiSetupRoute>(expected);
        var resolution = LocalAiSetupRoutePolicy.Decide(records, hasLocalGateway, localGatewayId, owners > 0, dataLeftOver, appOwned, "tiny", 8080);

        Assert.Equal(route, resolution.Route);
        // The recovery target is built from the record id, the trimmed distro name, the port from
        // the URL (18789), the model id, and the local port passed in.
        Assert.Equal(route == LocalAiSetupRoute.Recovery ? new LocalAiRecoveryTarget("gw", "SelvaVia", 18789, "tiny", 8080) : null, resolution.RecoveryTarget);
    }

    [Fact]
    public async Task SwitchProgressDeliversEveryPhaseChangeAndTheLastOfTheSamePhaseReportsWithinTheInterval()
    {
        var dispatcher = new QueuedDispatcher();
        var delivered = new List<LocalAiModelSwitchProgress>();
        long now = 1000;
        // The clock is injected through now, so the test sets time by hand, and the dispatcher
        // holds callbacks until Run.
        var progress = new CoalescingSwitchProgress(dispatcher, delivered.Add, () => now);

        progress.Report(new(LocalAiModelSwitchPhase.Stopping, "a"));
        progress.Report(new(LocalAiModelSwitchPhase.Starting, "a", "queued"));
        progress.Report(new(LocalAiModelSwitchPhase.Starting, "a", "latest"));
        // Three reports arrive before the dispatcher runs. They share one queued callback, which
        // delivers only the newest report.
        Assert.Equal(1, dispatcher.Run());
        Assert.Equal(new LocalAiModelSwitchProgress(LocalAiModelSwitchPhase.Starting, "a", "latest"), Assert.Single(delivered));

        now = 1050;
        // At 1050, two same-phase reports fall within the interval and are folded into one. That
        // delivery comes later, from outside the test, so the test polls the dispatcher for it,
        // and it carries the last detail.
        progress.Report(new(LocalAiModelSwitchPhase.Starting, "a", "folded"));
        progress.Report(new(LocalAiModelSwitchPhase.Starting, "a", "last"));
        await Wait.Eventually(() => dispatcher.Run() > 0);
        // A phase change is queued for immediate delivery, and so is a same-phase report once 200
        // time units have passed.
        progress.Report(new(LocalAiModelSwitchPhase.Completed, "a"));
        Assert.Equal(1, dispatcher.Run());
        now = 1200;
        progress.Report(new(LocalAiModelSwitchPhase.Completed, "a", "after interval"));
        Assert.Equal(1, dispatcher.Run());
        Assert.Equal(["latest", "last", null, "after interval"], delivered.Select(p => p.Detail));

        dispatcher.Open = false;
        // When the dispatcher refuses the enqueue, the Failed report is not delivered then. A
        // later report is still enqueued and delivered, so one refusal does not stall progress.
        progress.Report(new(LocalAiModelSwitchPhase.Failed, "a"));
        dispatcher.Open = true;
        progress.Report(new(LocalAiModelSwitchPhase.Failed, "a", "retried"));
        Assert.Equal(1, dispatcher.Run());
        Assert.Equal("retried", delivered[^1].Detail);
    }

    /// <summary>
    /// Holds callbacks until Run, so the test decides when delivery happens. Setting Open to false
    /// makes TryEnqueue refuse and return false.
    /// </summary>
    private sealed class QueuedDispatcher : IUiDispatcher
    {
        private readonly System.Collections.Concurrent.ConcurrentQueue<Action> _queue = new();
        public bool Open { get; set; } = true;
        public bool HasThreadAccess => false;

        public bool TryEnqueue(Action callback)
        {
            if (Open) _queue.Enqueue(callback);
            return Open;
        }

        public int Run()
        {
            var count = 0;
            // Draining with TryDequeue also runs any callback enqueued during the drain, and the
            // count includes those.
            for (; _queue.TryDequeue(out var action); count++) action();
            return count;
        }
    }
}

internal static class Models
{
    public static async Task<SelvaViaGatewayClient> ConnectAsync(StubGateway gateway)
    {
        // Returns the client only after ConnectAsync has completed.
        var client = new SelvaViaGatewayClient(gateway.Url);
        await client.ConnectAsync();
        return client;
    }

    public static async Task<JsonElement> ConfigAsync(IOperatorGatewayClient client)
        => (await client.SendWizardRequestAsync("config.get", new { }, 5000)).GetProperty("config");

    public static ModelProviderGatewayService ProviderService(IOperatorGatewayClient client)
        => new(() => client, () => "stub", () => "stub");

    public static async Task<ModelProviderSetupViewModel> ProviderSetupAsync(IModelProviderGatewayService service)
    {
        // Uses an empty list delegate and a 10 ms interval. Capabilities are updated before the
        // catalog loads.
        var providers = new ModelProviderSetupViewModel(service, () => [], TimeSpan.FromMilliseconds(10));
        providers.UpdateCapabilities();
        await providers.LoadCatalogAsync();
        return providers;
    }

    public static (DefaultModelPageViewModel Vm, DefaultModelGatewayService Service, RecordingCommands Commands) DefaultModelPage(
        IOperatorGatewayClient client, StubGateway gateway, ILocalAiRuntime runtime)
    {
        // The connection snapshot pairs the id "stub" with the gateway's real URL.
        var service = new DefaultModelGatewayService(() => client, () => new GatewayConnectionSnapshot { GatewayId = "stub", GatewayUrl = gateway.Url });
        var commands = new RecordingCommands();
        // FixedSource wraps the service as the permissions source, and InlineDispatcher runs UI
        // callbacks synchronously.
        var vm = new DefaultModelPageViewModel(service, new FixedSource(service), runtime, commands, new InlineDispatcher(), ProviderService(client));
        return (vm, service, commands);
    }

    /// <summary>A models folder with one small GGUF file per id, served by the stand-in llama.cpp server on a free loopback port.</summary>
    public static LocalAiRuntimeSettings LocalSettings(params string[] modelIds)
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        foreach (var id in modelIds)
            File.WriteAllBytes(Path.Combine(directory, id + ".gguf"), InferenceTests.Gguf(0x46554747, 3,
                ("general.architecture", "llama"), ("general.name", id), ("llama.block_count", 2u),
                ("llama.context_length", 2048u), ("llama.attention.head_count", 4u), ("llama.embedding_length", 256u)));
        // The server path comes from the assembly metadata entry LlamaServerStubPath. On Windows
        // the extension becomes .exe, elsewhere it is removed.
        var dll = typeof(Models).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "LlamaServerStubPath").Value!;
        // Binding to port 0 makes the OS pick a free port. The listener is disposed when the
        // method returns, which releases the port for the server.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return new LocalAiRuntimeSettings(
            Path.ChangeExtension(dll, OperatingSystem.IsWindows() ? ".exe" : null),
            directory,
            modelIds[0],
            ((IPEndPoint)listener.LocalEndpoint).Port);
    }
}

/// <summary>
/// Runs each callback synchronously on the calling thread and always reports success.
/// </summary>
internal sealed class InlineDispatcher : IUiDispatcher
{
    public bool HasThreadAccess => true;

    public bool TryEnqueue(Action callback)
    {
        callback();
        return true;
    }
}

/// <summary>
/// Records every Navigate tag. The other commands do nothing, and TryNavigateAsync always returns
/// false.
/// </summary>
internal sealed class RecordingCommands : IAppCommands
{
    public List<string> Tags { get; } = [];
    public void Navigate(string tag) => Tags.Add(tag);
    public void OpenDashboard(string? path = null) { }
    public Task<bool> TryNavigateAsync(string route, string? sessionKey) => Task.FromResult(false);
}

/// <summary>
/// The snapshot is the empty one with only Source set. The Changed accessors discard handlers, so
/// subscribers are never notified.
/// </summary>
internal sealed class FixedSource(object source) : IPermissionsPageRuntimeSource
{
    public PermissionsRuntimeSnapshot Snapshot { get; } = PermissionsRuntimeSnapshot.Empty with { Source = source };
    public event EventHandler<PermissionsRuntimeSourceChangedEventArgs>? Changed { add { } remove { } }
}
