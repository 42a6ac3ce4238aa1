/*
 * Data for one entry in the tray menu flyout: text, optional icon and description, an action
 * string, header and toggle flags with the toggle state, and an optional element that replaces the
 * default view.
 */
using System;

namespace EvdeVio.Windows;

/// <summary>
/// 菜单栏上拉面板的菜单项数据模型
/// </summary>
public sealed class TrayMenuFlyoutItem
{
    public string Text { get; set; } = "";
    public string? Icon { get; set; }
    public string Action { get; set; } = "";
    public bool IsHeader { get; set; }
    public bool IsToggle { get; set; }
    public bool IsOn { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// 自定义内容控件(优先级最高):如用量卡片等,会替换默认的文本/菜单项视图
    /// </summary>
    public Microsoft.UI.Xaml.UIElement? CustomContent { get; set; }

    public TrayMenuFlyoutItem() { }

    public TrayMenuFlyoutItem(string text, string? icon = null, string? action = null)
    {
        Text = text;
        Icon = icon;
        // A null action becomes an empty string, so Action is not left null.
        Action = action ?? "";
    }
}
