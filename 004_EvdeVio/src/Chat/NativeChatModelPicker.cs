using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using SelvaVia.Chat;

namespace EvdeVio.Chat;

/// <summary>
/// The model list inside the chat's model flyout: one row per choice, unselectable models shown
/// disabled, the current model selected. Clicking an enabled row selects it.
/// </summary>
internal sealed class NativeChatModelPicker : Control, IDisposable
{
    private readonly ListView _list = new()
    {
        SelectionMode = ListViewSelectionMode.Single,
        IsItemClickEnabled = true,
        MaxHeight = 360,
    };
    private ChatModelPickerProps? _props;
    private Action<ChatModelChoice>? _select;

    public NativeChatModelPicker()
    {
        // The template must contain a ContentPresenter named PickerRoot.
        Template = (ControlTemplate)Application.Current.Resources["ChatModelPickerControlTemplate"];
        AutomationProperties.SetAutomationId(_list, "ChatModelList");
        AutomationProperties.SetName(_list, ChatMarkdownPresentation.Localized("Chat_Model_Label", "Model"));
        _list.ItemClick += OnItemClick;
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        ((ContentPresenter)GetTemplateChild("PickerRoot")).Content = _list;
    }

    internal void Update(ChatModelPickerProps props, Action<ChatModelChoice> select)
    {
        var rebuild = _props is null || !_props.Choices.SequenceEqual(props.Choices);
        _props = props;
        _select = select;
        // Clamped to 200..360 with a 56 margin, as the placement picker.
        Width = Math.Min(360, Math.Max(200, props.AvailableWidth - 56));
        _list.IsEnabled = props.Enabled;
        if (rebuild)
        {
            _list.Items.Clear();
            foreach (var choice in props.Choices)
            {
                var item = new ListViewItem
                {
                    Content = string.IsNullOrWhiteSpace(choice.Provider) ? choice.DisplayName : $"{choice.DisplayName} · {choice.Provider}",
                    Tag = choice,
                    IsEnabled = choice.IsSelectable,
                };
                AutomationProperties.SetAutomationId(item, "ChatModelChoice_" + choice.SelectionId);
                _list.Items.Add(item);
            }
        }
        RestoreCommittedSelection();
    }

    /// <summary>Selects the row of the model in use, dropping a highlight the user left on another row.</summary>
    internal void RestoreCommittedSelection()
    {
        if (_props is null)
            return;
        var id = ChatModelChoice.ResolveSelectionId(_props.CurrentModel, _props.CurrentProvider, _props.Choices);
        _list.SelectedItem = _list.Items.OfType<ListViewItem>()
            .FirstOrDefault(item => item.Tag is ChatModelChoice choice && choice.SelectionId == id);
    }

    private void OnItemClick(object sender, ItemClickEventArgs args)
    {
        var choice = (args.ClickedItem as ListViewItem)?.Tag as ChatModelChoice
            ?? _list.Items.OfType<ListViewItem>().FirstOrDefault(item => Equals(item.Content, args.ClickedItem))?.Tag as ChatModelChoice;
        if (_props?.Enabled == true && choice is { IsSelectable: true })
            _select?.Invoke(choice);
    }

    public void Dispose()
    {
        _list.ItemClick -= OnItemClick;
        _list.Items.Clear();
        _props = null;
        _select = null;
    }
}
