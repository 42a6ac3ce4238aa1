using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvdeVio.Presentation;

namespace SelvaVia.SetupEngine.UI.Controls;

/// <summary>
/// A model provider's sign-in wizard as a ContentDialog: the current step's text, link and input
/// (text, one choice, several choices or a confirmation), Continue for a step the user answers,
/// Refresh while the gateway works on a step, and Cancel. The buttons only raise events; the owner
/// decides, and closes the dialog with Dismiss.
/// </summary>
internal sealed class ProviderSetupDialog
{
    private ContentDialog? _dialog;
    private Task? _showing;
    private bool _dismissing;
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly HyperlinkButton _link = new();
    private readonly ContentControl _inputHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly ProgressRing _progress = new() { Width = 20, Height = 20 };
    private readonly TextBlock _waiting = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private GatewayAiSetupWizardStep? _step;
    private string? _renderedStepId;
    private GatewayAiSetupPhase _phase;
    private bool _busy;
    private bool _canClose;
    private bool _cancelling;
    private string? _title;

    public ProviderSetupDialog()
    {
        _link.Click += (_, _) =>
        {
            if (_step?.Url is { } url)
                ExternalLinkRequested?.Invoke(url);
        };
    }

    public event Action? ContinueRequested;
    public event Action? RefreshRequested;
    public event Action? CancelRequested;
    public event Action<string>? ExternalLinkRequested;

    /// <summary>A step waits on the user, nothing is in flight, and a choice step has a choice.</summary>
    public bool CanSubmit => _step is { } step && !_busy && !_cancelling && _phase == GatewayAiSetupPhase.Waiting
        && step.Type != "progress" && step.Executor != "gateway"
        && (step.Type != "select" || _inputHost.Content is ComboBox { SelectedIndex: >= 0 });

    public void Update(
        GatewayAiSetupWizardStep? step,
        GatewayAiSetupPhase phase,
        bool busy,
        bool canClose,
        bool cancelling,
        string waitingMessage,
        string? statusMessage,
        string? title)
    {
        _step = step;
        _phase = phase;
        _busy = busy;
        _canClose = canClose;
        _cancelling = cancelling;
        _title = title;
        _waiting.Text = waitingMessage;
        _status.Text = statusMessage ?? string.Empty;
        Render();
    }

    /// <summary>Shows the dialog, or returns the task of the one already showing.</summary>
    public Task ShowOwnedAsync(XamlRoot xamlRoot, ElementTheme theme)
    {
        if (_dialog is not null && _showing is { IsCompleted: false })
            return _showing;
        var content = new StackPanel { Spacing = 8, MinWidth = 360 };
        foreach (var part in new FrameworkElement[] { _message, _link, _inputHost, _progress, _waiting, _status })
            content.Children.Add(part);
        _dialog = new ContentDialog
        {
            XamlRoot = xamlRoot,
            RequestedTheme = theme,
            Content = content,
            PrimaryButtonText = "Continue",
            SecondaryButtonText = "Refresh",
            DefaultButton = ContentDialogButton.Primary,
        };
        _dialog.PrimaryButtonClick += (_, args) =>
        {
            args.Cancel = true;
            ContinueRequested?.Invoke();
        };
        _dialog.SecondaryButtonClick += (_, args) =>
        {
            args.Cancel = true;
            RefreshRequested?.Invoke();
        };
        // Only Dismiss closes it; Cancel, Escape or the close button ask the owner to cancel.
        _dialog.Closing += (_, args) =>
        {
            if (_dismissing)
                return;
            args.Cancel = true;
            CancelRequested?.Invoke();
        };
        _dismissing = false;
        Render();
        _showing = _dialog.ShowAsync().AsTask();
        return _showing;
    }

    public void Dismiss()
    {
        if (_dialog is not { } dialog)
            return;
        _dialog = null;
        _dismissing = true;
        dialog.Hide();
        (dialog.Content as Panel)?.Children.Clear();
    }

    /// <summary>The answer to the shown step (null for a step that is only acknowledged); the input starts afresh.</summary>
    public JsonElement? TakeAnswer()
    {
        var step = _step;
        JsonElement? answer = (step?.Type, _inputHost.Content) switch
        {
            ("text", PasswordBox box) => JsonSerializer.SerializeToElement(box.Password),
            ("text", TextBox box) => JsonSerializer.SerializeToElement(box.Text),
            ("select", ComboBox { SelectedIndex: >= 0 } box) => step!.Options![box.SelectedIndex].Value,
            ("multiselect", StackPanel boxes) => JsonSerializer.SerializeToElement(boxes.Children
                .OfType<CheckBox>().Where(box => box.IsChecked == true).Select(box => (JsonElement)box.Tag)),
            ("confirm", CheckBox box) => JsonSerializer.SerializeToElement(box.IsChecked == true),
            _ => null,
        };
        _inputHost.Content = CreateInput(step);
        Render();
        return answer;
    }

    private void Render()
    {
        if (!string.Equals(_step?.Id, _renderedStepId, StringComparison.Ordinal))
        {
            _renderedStepId = _step?.Id;
            _inputHost.Content = CreateInput(_step);
        }
        var text = string.Join("\n\n", new[] { _step?.Title, _step?.Message }.Where(part => !string.IsNullOrWhiteSpace(part)));
        _message.Text = text;
        _message.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _link.Content = _step?.Url;
        _link.Visibility = _step?.Url is null ? Visibility.Collapsed : Visibility.Visible;
        _progress.IsActive = _busy;
        _progress.Visibility = _busy ? Visibility.Visible : Visibility.Collapsed;
        if (_dialog is not { } dialog)
            return;
        dialog.Title = _title;
        dialog.IsPrimaryButtonEnabled = CanSubmit;
        dialog.IsSecondaryButtonEnabled = !_busy && !_cancelling;
        dialog.CloseButtonText = _canClose && !_cancelling ? "Cancel" : string.Empty;
    }

    private FrameworkElement? CreateInput(GatewayAiSetupWizardStep? step)
    {
        var initial = step?.InitialValue;
        switch (step?.Type)
        {
            case "text" when step.Sensitive:
                return new PasswordBox { PlaceholderText = step.Placeholder ?? string.Empty };
            case "text":
                return new TextBox
                {
                    PlaceholderText = step.Placeholder ?? string.Empty,
                    Text = initial is { ValueKind: JsonValueKind.String } value ? value.GetString() : string.Empty,
                };
            case "select":
                var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
                foreach (var option in step.Options ?? [])
                    combo.Items.Add(option.Hint is null ? option.Label : $"{option.Label} ({option.Hint})");
                combo.SelectionChanged += (_, _) => Render();
                return combo;
            case "multiselect":
                var boxes = new StackPanel();
                foreach (var option in step.Options ?? [])
                    boxes.Children.Add(new CheckBox { Content = option.Label, Tag = option.Value });
                return boxes;
            case "confirm":
                return new CheckBox { Content = step.Title ?? step.Message, IsChecked = initial?.ValueKind == JsonValueKind.True };
            default:
                return null;
        }
    }
}
