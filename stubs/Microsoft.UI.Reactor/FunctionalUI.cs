// Stand-in for FunctionalUI, the earlier declarative UI library the app still imports: only the namespaces and the static class it names.
namespace FunctionalUI
{
    public static class Reactor;
}

namespace FunctionalUI.Preview
{
    internal static class NamespaceMarker;
}
