/*
 * Wraps search hits as read-only bindable rows and collects them under a fixed title into groups
 * that the search list can bind to.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml.Data;
using EvdeVio.Helpers;
using EvdeVio.Presentation;

namespace EvdeVio.Controls;

/// <summary>Row template for the native search list. Binding properties must stay immutable.</summary>
[Bindable]
public sealed class SearchDisplayRow
{
    internal SearchDisplayRow(HubSearchItem item, long generation)
    {
        Item = item; Generation = generation;
    }
    internal HubSearchItem Item { get; }
    internal long Generation { get; }
    public string Title => Item.Title;
    public string Detail => Item.Subtitle;
    public string Icon => Item.Icon;
    /// <summary>
    /// Gives an empty string unless the item opens the dashboard; otherwise it gives the localized
    /// label followed by an arrow.
    /// </summary>
    public string Badge => Item.OpensDashboard ? LocalizationHelper.GetString("Search_Dashboard") + " ↗" : "";
}
[Bindable]
public sealed class SearchDisplayGroup : ObservableCollection<SearchDisplayRow>
{
    /// <summary>
    /// The title is set once here, while rows added later raise collection-change notifications.
    /// </summary>
    internal SearchDisplayGroup(string title) => Title = title;
    public string Title { get; }
}
