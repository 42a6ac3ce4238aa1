using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using EvdeVio.Helpers;
using EvdeVio.Services;

namespace EvdeVio.Controls;

/// <summary>
/// Event args for configuration changes from schema-driven settings.
/// </summary>
public sealed class SchemaConfigChangedEventArgs : EventArgs
{
    /// <summary>
    /// The configuration changes collected from the schema-driven UI.
    /// </summary>
    public Dictionary<string, object> Changes { get; }

    /// <summary>
    /// Validation errors if any.
    /// </summary>
    public Dictionary<string, string> ValidationErrors { get; }

    /// <summary>
    /// Both dictionaries are kept as passed, not copied, so any later change by the caller is
    /// visible to handlers.
    /// </summary>
    public SchemaConfigChangedEventArgs(Dictionary<string, object> changes, Dictionary<string, string> validationErrors)
    {
        Changes = changes;
        ValidationErrors = validationErrors;
    }
}
