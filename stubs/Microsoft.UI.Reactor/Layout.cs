// Stand-in for the Reactor UI library (Microsoft.UI.Reactor): written from how the app calls it.
namespace Microsoft.UI.Reactor.Layout;

public enum FlexWrap { NoWrap, Wrap }

public enum FlexAlign { Start, Center, End, Stretch }
