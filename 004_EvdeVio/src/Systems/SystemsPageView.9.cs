using Microsoft.UI.Reactor.Core;

namespace EvdeVio.Systems;

internal sealed partial class SystemsPageView : Component<SystemsPageProps>
{
}
