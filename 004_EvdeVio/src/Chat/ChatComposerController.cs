using System.Diagnostics;

namespace EvdeVio.Chat;

/// <summary>
/// The composer's actions: send the written message (first creating the session of a new chat at
/// its chosen placement), stop the reply, and choose the model and thinking level. A new chat's
/// choices stay on its draft until its session exists.
/// </summary>
internal sealed class ChatComposerController : IDisposable
{
    private readonly ChatComposerViewModel _viewModel;
    private readonly IChatComposerRuntimePort _runtime;
    private readonly ChatPlacementController? _placement;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>Threads known to exist on the gateway; a draft's thread joins once its session is created.</summary>
    private readonly HashSet<string> _materialized = new(StringComparer.Ordinal);

    public ChatComposerController(
        ChatComposerViewModel viewModel,
        IChatComposerRuntimePort runtime,
        ChatComposerHostActions hostActions,
        ChatPlacementController? placement)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        ArgumentNullException.ThrowIfNull(hostActions);
        _placement = placement;
    }

    internal void AdmitMaterializedSession(string threadId)
    {
        if (!string.IsNullOrEmpty(threadId)) _materialized.Add(threadId);
    }

    internal void SetComposerVisible(bool visible) => _viewModel.SetVisible(visible);

    /// <summary>Sends the written text; false when nothing was sent. The text returns to the box when the send fails.</summary>
    internal async Task<bool> SendAsync()
    {
        var text = ChatComposerSubmissionPolicy.NormalizeMessage(_viewModel.Text);
        if (text.Length == 0 || _viewModel.IsSending || !_viewModel.IsVisible
            || _viewModel.Inputs is not { } inputs || inputs.ConnectionState != "connected")
            return false;
        var threadId = inputs.CurrentThread.Id;
        var draft = inputs.PlacementDraft;
        var token = _lifetime.Token;
        _viewModel.SetSending(true);
        _viewModel.SetError(null);
        using var lease = draft is null ? null : _placement?.BeginSend(threadId);
        try
        {
            if (draft is not null && !_materialized.Contains(draft.TargetKey))
            {
                if (_placement is null || lease is null || !await _placement.PrepareAsync(threadId, token))
                    return false;
                _materialized.Add(draft.TargetKey);
                await draft.ApplyOptionsAsync(_runtime, token, () => lease.IsCurrent);
            }
            _viewModel.SetText("");
            await _runtime.SendAsync(draft?.TargetKey ?? threadId, text, token);
            draft?.MarkCompleted();
            return true;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Trace.WriteLine($"[chat] Send failed: {error.Message}");
            _viewModel.SetText(text);
            _viewModel.SetError(error.Message);
            return false;
        }
        finally
        {
            _viewModel.SetSending(false);
        }
    }

    internal Task StopAsync()
        => _viewModel.Inputs is { } inputs ? _runtime.StopAsync(inputs.CurrentThread.Id) : Task.CompletedTask;

    internal Task SetModelAsync(string? model)
    {
        if (_viewModel.Inputs is not { } inputs) return Task.CompletedTask;
        if (inputs.PlacementDraft is { } draft && !_materialized.Contains(draft.TargetKey))
        {
            draft.SetModel(model);
            return Task.CompletedTask;
        }
        return _runtime.SetModelAsync(inputs.CurrentThread.Id, model);
    }

    internal Task SetThinkingLevelAsync(string? level)
    {
        if (_viewModel.Inputs is not { } inputs) return Task.CompletedTask;
        if (inputs.PlacementDraft is { } draft && !_materialized.Contains(draft.TargetKey))
        {
            draft.SetThinkingLevel(level);
            return Task.CompletedTask;
        }
        return _runtime.SetThinkingLevelAsync(inputs.CurrentThread.Id, level);
    }

    public void Dispose()
    {
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
