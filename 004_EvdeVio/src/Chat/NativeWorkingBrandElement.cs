using Microsoft.UI.Reactor.Wrappers;
using UiControl = Microsoft.UI.Xaml.Controls.Control;
using UiMarkup = Microsoft.UI.Xaml.Markup.XamlReader;

namespace EvdeVio.Chat;

[GenerateReactorWrapper(typeof(NativeWorkingBrand), AutoDiscover = false, RegisterAssembly = false)]
internal partial record NativeWorkingBrandElement
{
}
