// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): namespaces the app imports and uses nothing from.
namespace Microsoft.UI.Reactor.Hooks { internal static class NamespaceMarker; }
namespace Microsoft.UI.Reactor.Input { internal static class NamespaceMarker; }
namespace Microsoft.UI.Reactor.Facades { internal static class NamespaceMarker; }
namespace Microsoft.UI.Reactor.Handlers { internal static class NamespaceMarker; }
namespace Microsoft.UI.Reactor.Markdown { internal static class NamespaceMarker; }
namespace Microsoft.UI.Reactor.Core.Facts { internal static class NamespaceMarker; }
namespace Microsoft.UI.Reactor.Core.Hooks { internal static class NamespaceMarker; }
namespace Microsoft.UI.Reactor.Wrappers.TextBlocks { internal static class NamespaceMarker; }
namespace Microsoft.UI.Reactor.Wrappers.Expanders { internal static class NamespaceMarker; }
namespace Microsoft.UI.Reactor.Panel { internal static class NamespaceMarker; }
