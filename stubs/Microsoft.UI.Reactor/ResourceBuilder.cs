// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
using System.Collections.Immutable;

namespace Microsoft.UI.Reactor.Elements;

/// <summary>Collects resources (a <see cref="Core.ThemeRef"/> or a plain value per key) for an element's control.</summary>
public sealed class ResourceBuilder(ImmutableDictionary<string, object> values)
{
    public ImmutableDictionary<string, object> Values { get; private set; } = values;

    public ResourceBuilder Set(string key, object value)
    {
        Values = Values.SetItem(key, value);
        return this;
    }
}
