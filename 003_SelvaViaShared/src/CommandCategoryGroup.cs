using System.Collections.Generic;

namespace SelvaVia.Shared;

public sealed record CommandCategoryGroup(
    /// <summary>Display title for the first-seen category; commands keep server catalog order.</summary>
    string Category,
    IReadOnlyList<GatewayCommand> Commands);
